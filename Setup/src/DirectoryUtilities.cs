namespace Installer.InstallTools.Utility
{
    using System;
    using System.IO;
    using System.Windows;
    using Installer.InstallerUtil;

    /// <summary>
    /// Creates a folder the user chose after asking whether to create it.
    /// </summary>
    public static class DirectoryUtilities
    {
        /// <summary>
        /// Asks with confirmText, then creates the folder on this machine. False when the user
        /// declines or the folder cannot be created.
        /// </summary>
        public static bool CreateDirectory(string path, string confirmText, string caption)
        {
            if (MessageBox.Show(confirmText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Could not create the folder '{0}'.", path);
                return false;
            }
        }

        /// <summary>
        /// The same for a folder on the SQL Server machine of the global connection string;
        /// errorText is shown when it cannot be created there.
        /// </summary>
        public static bool CreateDirectoryOnServer(string path, string confirmText, string errorText, string caption)
        {
            if (MessageBox.Show(confirmText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            try
            {
                new ConfigureSQL().CreateFolderOnServer(path);
                return true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Could not create the folder '{0}' on the database server.", path);
                MessageBox.Show(errorText, caption, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
