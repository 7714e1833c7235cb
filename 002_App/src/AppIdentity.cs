/// <summary>
/// The product's identity.
/// </summary>
internal static class AppIdentity
{
    public static string GetAppName()
    {
        return "Fenlelor";
    }
}
