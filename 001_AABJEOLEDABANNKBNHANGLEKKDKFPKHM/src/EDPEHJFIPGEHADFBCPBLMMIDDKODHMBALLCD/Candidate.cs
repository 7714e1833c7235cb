namespace EDPEHJFIPGEHADFBCPBLMMIDDKODHMBALLCD {
/// <summary>
/// The candidate that an EntryRule's predicates test; it has no members.
/// </summary>
internal class Candidate {
}
}
