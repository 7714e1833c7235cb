/*
 * Declares a callback type that takes no arguments and returns nothing, used for plain
 * notifications.
 */
namespace Callbacks
{
    internal delegate void SimpleCallback();
}
