using System;
using System.Windows;
using System.Windows.Controls;

namespace Installer
{
    public partial class ResumeWindow : Window
    {
        /// <summary>
        /// Resuming Result
        /// </summary>
        public enum Result
        {
            Resume = 0,
            Start = 1,
            Cancel = 2
        }

        /// <summary>
        /// Get and Set Description Text
        /// </summary>
        public string Desciption { get; set; }
        /// <summary>
        /// Get and Set Resume Text String
        /// </summary>
        public string ResumeTextString { get; set; }
        /// <summary>
        /// Get and Set Start Text String
        /// </summary>
        public string StartTextString { get; set; }
        /// <summary>
        /// Get and Set Cancel Text String
        /// </summary>
        public string CancelTextString { get; set; }

        ///<summary>
        /// The caller will use this field to get the result of this dialog
        ///</summary>
        public ResumeWindow.Result result { get; set; } = Result.Cancel;

        ///<summary>
        ///Constructor
        ///</summary>
        public string DialogId = "ResumeWindow";
        /// <summary>
        /// The cast of "GlobalProp" requires a GlobalPropertyStore to be stored before this window
        /// is created.
        /// </summary>
        public ResumeWindow()
        {
            this.InitializeComponent();
            GlobalPropertyStore gp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            this.Title = gp.GlobalBrandProductTitle;
            ProductName.Text = gp.GlobalBrandProductTitle;

            if (!gp.GlobalInstallationRestartEnabled)
            {
                // Hidden keeps the button's space, so the layout does not shift when restart is
                // disabled.
                StartButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Event handler for the Button to resume the installation. Sets the result to the
        /// Resume value in the Result enumeration and calls the Close() method.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // The caller reads result after Close; closing by the title bar leaves the default,
            // Cancel.
            this.result = Result.Resume;
            this.Close();
        }

        /// <summary>
        /// Event handler method for the Button to restart the installation. Sets the result to the
        /// Start value in the Result enumeration and then calls the Close() method.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.result = Result.Start;
            this.Close();
        }

        /// <summary>
        /// Event handler for the Button to cancel the installation. Sets the result to the
        /// Cancel value in the Result enumeration and then calls the Close() method.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">RoutedEventArgs type e</param>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            this.result = Result.Cancel;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Topmost is set in XAML so the window first appears above others, then dropped once
            // loaded so it does not stay over other windows.
            this.Topmost = false;
        }
    }
}
