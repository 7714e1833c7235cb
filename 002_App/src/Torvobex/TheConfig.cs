namespace Torvobex
{
    /// <summary>
    /// The program's settings and its run-time shutdown flags.
    /// </summary>
    internal class TheConfig
    {
        static TheConfig instance = new TheConfig();

        public static TheConfig Instance { get { return instance; } }

        public Config Config = new Config();

        public bool ShutDownPending;

        public bool ShutDownWaitFailed;
    }
}
