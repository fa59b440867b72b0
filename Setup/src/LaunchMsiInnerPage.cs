/*
 * Shows, on this inner page, the advertisement file named by the InstallMsiPageAdvertiseFile
 * element's Name attribute. The file is looked up in the executable's folder and loaded into
 * SE_Home only if it exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Reflection;

namespace Installer
{
    /// <summary>
    /// Interaction logic for LaunchMsiInnerPage.xaml
    /// </summary>
    public partial class LaunchMsiInnerPage : Page
    {
        private string pageName = "LaunchMsiInnerPage";
        public LaunchMsiInnerPage()
        {
            InitializeComponent();

            // A missing page config, element or Name attribute throws from the constructor.
            string advertiseFile = ((Window1)Application.Current.MainWindow).PageConfig(pageName).Element("InstallMsiPageAdvertiseFile").Attribute("Name").Value;
            string advertiseFileName = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\" + advertiseFile;
            if (File.Exists(advertiseFileName))
            {
                SE_Home.Source = new Uri(advertiseFileName);
            }
        }
    }
}
