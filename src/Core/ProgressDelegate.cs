/*
 * Callback signature that reports progress as a double-precision value.
 */
namespace Prirenix.Core
{
    public delegate void ProgressDelegate(double progress);
}
