using GalaSoft.MvvmLight;
using System.IO;
using System.Windows;

namespace Installer.ViewModel
{
    /// <summary>
    /// View model for the database backup page: whether backup is enabled and the backup folder.
    /// Both default from the global property store until the user sets them.
    /// </summary>
    public class DatabaseBackupViewModel : ViewModelBase
    {
        private string _databaseBackupLocation;
        private bool? _databaseBackupEnabled;

        public DatabaseBackupViewModel()
        {
        }

        /// <summary>
        /// The default backup folder from the page config, relative to the program folder.
        /// </summary>
        public string BackupVal { get; set; }

        /// <summary>
        /// Until a value is set, the getter computes the default on each read: the stored backup
        /// folder, else BackupVal under the program folder. The default is not cached, so the page
        /// can assign the property to itself after setting BackupVal and the box refreshes.
        /// </summary>
        public string DatabaseBackupLocation
        {
            get
            {
                if (_databaseBackupLocation != null)
                {
                    return _databaseBackupLocation;
                }
                var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
                if (!string.IsNullOrEmpty(globalProp.GlobalDatabaseBackupFolder))
                {
                    return globalProp.GlobalDatabaseBackupFolder;
                }
                if (BackupVal == null)
                {
                    return null;
                }
                return Path.Combine(globalProp.GlobalProgramFileFolder ?? string.Empty, BackupVal);
            }
            set
            {
                if (_databaseBackupLocation == value)
                {
                    return;
                }
                _databaseBackupLocation = value;
                RaisePropertyChanged("DatabaseBackupLocation");
            }
        }

        public bool DatabaseBackupEnabled
        {
            get
            {
                if (_databaseBackupEnabled == null)
                {
                    var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
                    _databaseBackupEnabled = globalProp.GlobalIsDatabaseBackupEnabled;
                }
                return _databaseBackupEnabled.Value;
            }
            set
            {
                if (_databaseBackupEnabled == value)
                {
                    return;
                }
                _databaseBackupEnabled = value;
                RaisePropertyChanged("DatabaseBackupEnabled");
            }
        }
    }
}
