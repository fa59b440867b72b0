using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Installer.InstallerUtil;
using System.Xml;
using System.Threading;
using InstResources;

namespace Installer.Dialogs
{
   /// <summary>
   /// Interaction logic for XMLViewerDlg.xaml
   /// </summary>
   public partial class XMLViewerDlg : Window
   {
      /// <summary>
      /// Constructor - Nothing special done here.
      /// </summary>
      public XMLViewerDlg()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Set the XML content for this dialog to display
      /// </summary>
      /// <param name="ContentString">string: XML text</param>
      public void SetXMLContent(string ContentString)
      {
         try
         {
            // Set before parsing so the raw text is still viewable when the XML turns out to be
            // invalid.
            this.PlainText.Text = ContentString;

            var doc = new XmlDocument();
            doc.LoadXml(ContentString);

            var xmld = new XmlDataProvider();
            xmld.Document = doc;
            var b = new Binding();
            b.Source = xmld;
            // Selects the root element as the single top-level item; the item template repeats
            // child::* for each deeper level.
            b.XPath = "child::*";
            this.xmlTree.SetBinding(TreeView.ItemsSourceProperty, b);
         }
         catch (XmlException)
         {
            // The tree binding is left as it was; only the message is shown.
            System.Windows.MessageBox.Show(ResourceStrings.Xmlisinvalid);
         }
      }

      /// <summary>
      /// Show ScrollView (the text version of the xml)
      /// </summary>
      private void CheckBox_Checked(object sender, RoutedEventArgs e)
      {
         // The ScrollView shares the tree's row with a higher ZIndex, so showing it covers the
         // tree.
         this.ScrollView.Visibility = System.Windows.Visibility.Visible;
      }

      /// <summary>
      /// Hide ScrollView (the text version of the xml)
      /// </summary>
      private void Check_ShowInText_Unchecked(object sender, RoutedEventArgs e)
      {
         this.ScrollView.Visibility = System.Windows.Visibility.Hidden;
      }

      /// <summary>
      /// Copies plaintext of textbox to clipboard
      /// </summary>
      private void Button_Click(object sender, RoutedEventArgs e)
      {
         var clip_text = this.PlainText.Text;

         // looks like 'clipboard' has memory of previous setting...
         // so we try 10 times first.
         for(int x = 0; x < 10; x++)
         {
            try
            {
               System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, clip_text);
               return;
            }
            catch
            {
               Thread.Sleep(10);
            }
         }

         // After ten failed attempts about 10 ms apart, one last try whose failure is logged
         // instead of thrown.
         try
         {
            System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, clip_text);
         }
         catch (Exception x)
         {
            GlobalLog.LogError(x, "XMLViewerDlg could not copy text to clipboard.");
         }
      }
   }
}
