// STAND-IN for outside code: the code protector's start-up routine, which every constructor of
// the sites database calls first. The protector itself is not available; this does nothing and
// decodes nothing.
namespace IFILCKNFNOFKLCOOLIGGBALHPALNNFLKFKLC
{
    internal static class KAHLFFCLNBDHOOEMBMNJCPIJCAIPEHGLJFJF
    {
        /// <summary>
        /// The protector's start-up call; does nothing here.
        /// </summary>
        public static void JDCPMDPGOJLCCBAHKKIFDNEEKBEGIAEIDFEE()
        {
        }
    }
}
