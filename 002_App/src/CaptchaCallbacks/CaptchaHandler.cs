/*
 * Declares a callback type that receives one captcha item and returns nothing.
 */
namespace CaptchaCallbacks
{
    internal delegate void CaptchaHandler(Torvobex.CaptchaItem captcha);
}
