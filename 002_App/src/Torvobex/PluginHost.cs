namespace Torvobex
{
    /// <summary>
    /// Holds the core's plug-ins; the program has none yet.
    /// </summary>
    internal class PluginHost
    {
    }
}
