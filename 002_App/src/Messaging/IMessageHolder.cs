/*
 * Declares a contract for one message string, exposed both as a property and as getter and setter
 * methods.
 */
namespace Messaging
{
    internal interface IMessageHolder
    {
        string Message { get; set; }

        string GetMessage();

        void SetMessage(string message);
    }
}
