/*
 * Callback signature that receives a single string with no sender.
 */
namespace Prirenix.Mobile
{
    public delegate void TextEventHandler(string text);
}
