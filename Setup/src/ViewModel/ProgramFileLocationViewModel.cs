/*
 * Supplies the program folder and database folder for a page, with defaults drawn from the shared
 * GlobalPropertyStore held in Application.Current.Properties under "GlobalProp". Each getter fills
 * its backing field on the first read, and when the stored folder is empty it writes a computed
 * default into the store. The two browse commands open a folder dialog at the current value and
 * assign any non-empty choice through the setters. Those setters change only the local field and
 * raise change notices; the store keeps its earlier value. IDataErrorInfo checks only the program
 * folder, which must exist.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using Installer.InstallTools.Utility;
using Installer.InstallTools;
using Application = System.Windows.Application;

namespace Installer.ViewModel
{
    public class ProgramFileLocationViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        private RelayCommand _BrowseCmd;
        private RelayCommand _BrowseDBPath;
        private string _ProgramFileLocation;
        public ProgramFileLocationViewModel()
        {
        }

        public string ProgramFileLocation
        {
            get
            {
                // A null field triggers the load, so assigning null through the setter makes the
                // next read reload from the store.
                if (_ProgramFileLocation == null)
                {
                    // Requires a GlobalPropertyStore under "GlobalProp" before the first read;
                    // otherwise the as cast yields null and the next line throws.
                    var globalProp = Application.Current.Properties["GlobalProp"] as GlobalPropertyStore;
                    if (string.IsNullOrEmpty(globalProp.GlobalProgramFileFolder))
                    {
                        // The default is the ProgramFiles folder followed by the company name and
                        // then the product name; with C:\Program Files, company X and product Y
                        // this gives C:\Program Files\X\Y.
                        globalProp.GlobalProgramFileFolder = Environment.GetEnvironmentVariable("ProgramFiles") + "\\" + globalProp.GlobalBrandCompanyName + "\\" + globalProp.GlobalBrandProductFormalName;
                    }
                    // The value is cached in the field, and the store is not read again while the
                    // field is non-null.
                    _ProgramFileLocation = globalProp.GlobalProgramFileFolder;
                }
                return _ProgramFileLocation;
            }
            set
            {
                if (_ProgramFileLocation == value)
                {
                    return;
                }
                _ProgramFileLocation = value;
                RaisePropertyChanged("ProgramFileLocation");
            }
        }

        private string _DatabaseLocation;
        public string DatabaseLocation
        {
            get
            {
                if (_DatabaseLocation == null)
                {
                    var globalProp = Application.Current.Properties["GlobalProp"] as GlobalPropertyStore;
                    if (string.IsNullOrEmpty(globalProp.GlobalDatabaseFolder))
                    {
                        string defaultDatabaseLocation = Environment.GetEnvironmentVariable("ProgramFiles") + "\\" + globalProp.GlobalBrandCompanyName + "\\" + globalProp.GlobalBrandProductFormalName + "\\Database";

                        // When the setup types include AppServer, the default comes from the SQL
                        // instance reached through GlobalConnectionString. Other setups use the
                        // Database subfolder of GlobalProgramFileFolder, so that branch needs the
                        // program folder already stored, as a read of ProgramFileLocation ensures.
                        if (SetupTypesUtility.IsSetupTypeInGlobalSetupType("AppServer"))
                        {
                            ConfigureSQL configSql = new ConfigureSQL();
                            configSql.SetConnectionString(globalProp.GlobalConnectionString);

                            //Do not set a default location for Sql 2008
                            if (configSql.IsSqlVersion2008())
                            {
                                // An empty default is stored, so later reads return empty and
                                // BrowseDBPath opens at the Desktop.
                                defaultDatabaseLocation = string.Empty;
                            }
                            else
                            {
                                // A null instance path becomes empty first, so TrimEnd never runs
                                // on null. A trailing backslash is removed, so D:\SQLData\ becomes
                                // D:\SQLData.
                                defaultDatabaseLocation = configSql.GetSqlInstanceDefaultDataPath();
                                if (string.IsNullOrEmpty(defaultDatabaseLocation))
                                {
                                    defaultDatabaseLocation = string.Empty;
                                }
                                defaultDatabaseLocation = defaultDatabaseLocation.TrimEnd('\\');
                            }
                        }
                        else
                        {
                            defaultDatabaseLocation = Path.Combine(globalProp.GlobalProgramFileFolder, "Database");
                        }

                        // Writing the default back to the store means later reloads from the store
                        // return it without querying SQL again.
                        globalProp.GlobalDatabaseFolder = defaultDatabaseLocation;
                    }
                    _DatabaseLocation = globalProp.GlobalDatabaseFolder;
                }
                return _DatabaseLocation;
            }
            set
            {
                if (_DatabaseLocation == value)
                {
                    return;
                }
                _DatabaseLocation = value;
                RaisePropertyChanged("DatabaseLocation");
            }
        }

        public RelayCommand BrowseCmd
        {
            get
            {
                return _BrowseCmd
                    ?? (_BrowseCmd = new RelayCommand(
                    () =>
                    {
                        // The dialog starts at the current folder, or at the Desktop root when
                        // none is set. The main window is dimmed while the dialog is open and
                        // restored after it is disposed, whether or not the user picks a folder.
                        using (FolderBrowserDialog fbDlg = new FolderBrowserDialog())
                        {
                            if (!string.IsNullOrEmpty(ProgramFileLocation))
                            {
                                fbDlg.SelectedPath = ProgramFileLocation;
                            }
                            else
                            {
                                fbDlg.RootFolder = System.Environment.SpecialFolder.Desktop;
                            }

                            Application.Current.MainWindow.Opacity = 0.7;
                            if (fbDlg.ShowDialog() == DialogResult.OK)
                            {
                                var filepath = fbDlg.SelectedPath;
                                // Only a non-empty selection replaces the folder, so cancelling
                                // keeps the old value.
                                if (filepath != null)
                                {
                                    if (filepath.Length > 0)
                                    {
                                        ProgramFileLocation = filepath;
                                    }
                                }
                            }
                        }
                        Application.Current.MainWindow.Opacity = 1;
                    }));
            }
        }
        public RelayCommand BrowseDBPath
        {
            get
            {
                return _BrowseDBPath
                    ?? (_BrowseDBPath = new RelayCommand(
                    () =>
                    {
                        using (FolderBrowserDialog fbDlg = new FolderBrowserDialog())
                        {
                            // Works like BrowseCmd but for DatabaseLocation. Reading
                            // DatabaseLocation here may first compute its default, which can query
                            // SQL.
                            if (!string.IsNullOrEmpty(DatabaseLocation))
                            {
                                fbDlg.SelectedPath = DatabaseLocation;
                            }
                            else
                            {
                                fbDlg.RootFolder = System.Environment.SpecialFolder.Desktop;
                            }

                            Application.Current.MainWindow.Opacity = 0.7;
                            if (fbDlg.ShowDialog() == DialogResult.OK)
                            {
                                var filepath = fbDlg.SelectedPath;
                                if (filepath != null)
                                {
                                    if (filepath.Length > 0)
                                    {
                                        DatabaseLocation = filepath;
                                    }
                                }
                            }
                        }
                        Application.Current.MainWindow.Opacity = 1;
                    }));
            }
        }

        #region For verification
        public string Error
        {
            get { return null; }
        }

        public string this[string columnName]
        {
            get
            {
                return GetValidationError(columnName);
            }
        }

        private string GetValidationError(string columnName)
        {
            string error = null;
            // Only ProgramFileLocation is checked; every other property, DatabaseLocation
            // included, reports no error. Reading ProgramFileLocation here can also trigger its
            // first load.
            if (columnName == "ProgramFileLocation")
            {
                if (IsStringMissing(ProgramFileLocation))
                {
                    error = "Program File Location is Missing";
                }
                else
                {
                    try
                    {
                        // A folder that does not exist yet is reported as an error, so the chosen
                        // location must already exist.
                        bool isExisting = Directory.Exists(ProgramFileLocation);
                        if (!isExisting)
                        {
                            error = "Folder is not existing";
                        }
                        else
                        {
                            error = null;
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        error = "Exception found when locate the folder";
                    }
                }
            }
            return error;
        }
        private static bool IsStringMissing(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (string.IsNullOrEmpty(name.Trim())) return true;
            return false;
        }
        #endregion
    }
}
