namespace AABJEOLEDABANNKBNHANGLEKKDKFPKHMPNPP {
/// <summary>
/// The shared base of NameValueEntry and LabelValueEntry; it has no members.
/// </summary>
internal class Entry {
}
}
