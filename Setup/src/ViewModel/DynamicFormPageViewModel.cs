using GalaSoft.MvvmLight;

namespace Installer.ViewModel
{
    /// <summary>
    /// View model the locator keeps per dynamic form page name; no page binds to it yet.
    /// </summary>
    public class DynamicFormPageViewModel : ViewModelBase
    {
    }
}
