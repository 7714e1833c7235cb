namespace Torvobex
{
    /// <summary>
    /// Optional part of the sites database; the core runs without it.
    /// </summary>
    public interface IUnrestrictSites
    {
        void LoadUnrestrictors();
    }
}
