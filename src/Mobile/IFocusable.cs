/*
 * Contract for views that can drop their focus and restore it later.
 */
namespace Prirenix.Mobile
{
    public interface IFocusable
    {
        void RestoreFocus(bool nowait = false);

        void ClearFocus();
    }
}
