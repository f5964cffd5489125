/*
 * Event callback signature carrying UserArgs along with the sender object.
 */
namespace Prirenix.Mobile
{
    public delegate void UserHandler(object sender, UserArgs e);
}
