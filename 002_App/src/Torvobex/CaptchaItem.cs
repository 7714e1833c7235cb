namespace Torvobex
{
    /// <summary>
    /// A captcha that a site asks for; handed on by the core's session events.
    /// </summary>
    internal class CaptchaItem
    {
    }
}
