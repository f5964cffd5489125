/*
 * Event callback signature carrying ModeArgs along with the sender object.
 */
namespace Prirenix.Mobile
{
    public delegate void ModeHandler(object sender, ModeArgs e);
}
