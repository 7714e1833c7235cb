/*
 * Declares three data holders whose state is read and written only through paired get and set
 * methods. Two string-pair entries derive from Entry and keep a name and a value. The rule derives
 * from Rule and stores two predicates over a candidate plus an Entry, so either entry type can be
 * attached to it. No method here checks or transforms its input, and each constructor makes the
 * same static call.
 */
namespace AABJEOLEDABANNKBNHANGLEKKDKFPKHMPNPP {
internal class NameValueEntry : Entry {
/// <summary>
/// Both fields start as null, so the getters return null until the matching setter runs, and the
/// setters accept null without a check.
/// </summary>
private string name;
private string value;
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public string GetName() {
return name;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetName(string value) {
name = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public string GetValue() {
return value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetValue(string value) {
// The parameter shares the field's name, so this. is required; without it the parameter would be
// assigned to itself and the field would stay unchanged.
this.value = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public NameValueEntry() {
// This static call runs before the caller can set any field, since the fields are reachable only
// through the setters.
IFILCKNFNOFKLCOOLIGGBALHPALNNFLKFKLC.KAHLFFCLNBDHOOEMBMNJCPIJCAIPEHGLJFJF.JDCPMDPGOJLCCBAHKKIFDNEEKBEGIAEIDFEE();
}
}
/// <summary>
/// Mirrors NameValueEntry field for field; only the type differs.
/// </summary>
internal class LabelValueEntry : Entry {
private string name;
private string value;
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public string GetName() {
return name;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetName(string value) {
name = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public string GetValue() {
return value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetValue(string value) {
// Same this. requirement as in NameValueEntry.SetValue.
this.value = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public LabelValueEntry() {
IFILCKNFNOFKLCOOLIGGBALHPALNNFLKFKLC.KAHLFFCLNBDHOOEMBMNJCPIJCAIPEHGLJFJF.JDCPMDPGOJLCCBAHKKIFDNEEKBEGIAEIDFEE();
}
}
internal class EntryRule : Rule {
/// <summary>
/// Both predicates are stored exactly as given; this class never invokes them, and either may be
/// null.
/// </summary>
private System.Predicate<EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD.Candidate> firstPredicate;
private System.Predicate<EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD.Candidate> secondPredicate;
/// <summary>
/// Stays null until SetEntry is called.
/// </summary>
private Entry entry;
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public System.Predicate<EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD.Candidate> GetFirstPredicate() {
return firstPredicate;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetFirstPredicate(System.Predicate<EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD.Candidate> value) {
firstPredicate = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public System.Predicate<EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD.Candidate> GetSecondPredicate() {
return secondPredicate;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetSecondPredicate(System.Predicate<EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD.Candidate> value) {
secondPredicate = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public Entry GetEntry() {
return entry;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public void SetEntry(Entry value) {
entry = value;
}
[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
public EntryRule() {
IFILCKNFNOFKLCOOLIGGBALHPALNNFLKFKLC.KAHLFFCLNBDHOOEMBMNJCPIJCAIPEHGLJFJF.JDCPMDPGOJLCCBAHKKIFDNEEKBEGIAEIDFEE();
}
}
}
