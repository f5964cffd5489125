/*
 * Event callback signature carrying ServerArgs along with the sender object.
 */
namespace Prirenix.Mobile
{
    public delegate void ServerHandler(object sender, ServerArgs e);
}
