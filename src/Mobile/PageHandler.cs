/*
 * Event callback signature carrying PageArgs along with the sender object.
 */
namespace Prirenix.Mobile
{
    public delegate void PageHandler(object sender, PageArgs e);
}
