using GalaSoft.MvvmLight;

namespace Installer.ViewModel
{
    /// <summary>
    /// View model the locator hands out for general pages; no page binds to it yet.
    /// </summary>
    public class GeneralPageViewModel : ViewModelBase
    {
    }
}
