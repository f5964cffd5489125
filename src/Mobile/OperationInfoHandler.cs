/*
 * Event callback signature carrying OperationInfoArgs along with the sender object.
 */
namespace Prirenix.Mobile
{
    public delegate void OperationInfoHandler(object sender, OperationInfoArgs e);
}
