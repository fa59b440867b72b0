using GalaSoft.MvvmLight;
using System;
using System.Windows;

namespace Installer.ViewModel
{
    /// <summary>
    /// View model shared by the two generic file location pages. GenericFileLocation is the folder
    /// the user types; FileLocation is the sub-folder named in the page config.
    /// </summary>
    public class GenericFileLocationViewModel : ViewModelBase
    {
        private string _fileLocation;
        private string _genericFileLocation;

        public GenericFileLocationViewModel()
        {
        }

        public string FileLocation
        {
            get
            {
                return _fileLocation;
            }
            set
            {
                if (_fileLocation == value)
                {
                    return;
                }
                _fileLocation = value;
                RaisePropertyChanged("FileLocation");
            }
        }

        /// <summary>
        /// Defaults on first read to the stored base folder, else the system drive root, for
        /// example "C:\".
        /// </summary>
        public string GenericFileLocation
        {
            get
            {
                if (_genericFileLocation == null)
                {
                    var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
                    _genericFileLocation = string.IsNullOrEmpty(globalProp.GlobalSystemDriveFolder)
                        ? Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\"
                        : globalProp.GlobalSystemDriveFolder;
                }
                return _genericFileLocation;
            }
            set
            {
                if (_genericFileLocation == value)
                {
                    return;
                }
                _genericFileLocation = value;
                RaisePropertyChanged("GenericFileLocation");
            }
        }
    }
}
