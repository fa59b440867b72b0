/*
 * Lets a page hosted in a frame allow or block back, next and cancel.
 */
namespace Installer
{
    public interface IPageInFrame
    {
        bool CanExecuteBackPage();
        bool CanExecuteNextPage();
        bool CanCancel();
    }
}
