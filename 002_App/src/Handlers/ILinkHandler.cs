/*
 * Declares a contract for handlers that expose a label and an enabled flag that can be read and
 * set.
 */
namespace Handlers
{
    internal interface ILinkHandler
    {
        string GetLabel();

        bool IsEnabled();

        void SetEnabled(bool enabled);
    }
}
