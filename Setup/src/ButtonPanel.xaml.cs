namespace Installer
{
    using System.Windows.Controls;
    using InstResources;

    /// <summary>
    /// The wizard's Log, Help, Back, Next and Cancel buttons, shown in the main window's button frame.
    /// Each button raises its CommandHandler command, which the main window handles.
    /// </summary>
    public partial class ButtonPanel : Page
    {
        private string nextTextKey = "Next";
        private string cancelTextKey = "Cancel";

        public ButtonPanel()
        {
            InitializeComponent();
            UpdateBindingTargets();
        }

        /// <summary>
        /// Shows the resource string of that name on the Next button, or the text itself when no
        /// resource has that name.
        /// </summary>
        public void SetNextText(string key)
        {
            nextTextKey = key;
            NextButton.Content = GetText(key);
        }

        public void SetCancelText(string key)
        {
            cancelTextKey = key;
            CancelButton.Content = GetText(key);
        }

        /// <summary>
        /// Reads every button text again, for example after the language has changed.
        /// </summary>
        public void UpdateBindingTargets()
        {
            SetNextText(nextTextKey);
            SetCancelText(cancelTextKey);
            BackButton.Content = GetText("BackPage");
            HelpButton.Content = GetText("Help");
            LogButton.Content = GetText("Log");
        }

        private static string GetText(string key)
        {
            return ResourceStrings.ResourceManager.GetString(key, ResourceStrings.Culture) ?? key;
        }
    }
}
