/*
 * Event callback signature carrying OperationArgs along with the sender object.
 */
namespace Prirenix.Mobile
{
    public delegate void OperationHandler(object sender, OperationArgs e);
}
