/*
 * Declares a callback for a link's outcome with a completion flag; every handler must assign all
 * four out flags before returning.
 */
namespace LinkCallbacks
{
    internal delegate void LinkCompletedHandler(Torvobex.LinkInfo link, bool completed, out bool cancelDownload, out bool cancelOther, out bool interchangeable, out bool allInterchangeable);
}
