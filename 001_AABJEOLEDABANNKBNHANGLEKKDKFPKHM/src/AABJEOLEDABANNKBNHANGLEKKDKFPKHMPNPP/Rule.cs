namespace AABJEOLEDABANNKBNHANGLEKKDKFPKHMPNPP {
/// <summary>
/// The base of EntryRule; it has no members.
/// </summary>
internal class Rule {
}
}
