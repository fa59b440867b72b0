/*
 * Hands out one instance of each page view model, created on first request and reused after that,
 * plus one form-page view model per page name kept in a dictionary. Every reader of a property
 * gets the same object, so state entered through a page stays for the locator's lifetime. Dispose
 * calls Cleanup on each instance created so far and then drops the references.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Threading;
using Installer.InstallTools.Utility;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;

namespace Installer.ViewModel
{
    public class ViewModelLocator : IDisposable
    {
        private EnterpriseServerInfoViewModel _enterpriseServerInfo;
        private ProgramFileLocationViewModel _ProgramFileLocationVM;
        private DatabaseBackupViewModel _DatabaseBackupVM;
        private ConfigureDatabaseSizeViewModel _configureDatabaseSizeViewModel;
        private DataSourceDriverConfigViewModel _dataSourceDriverConfigViewModel;
        private GenericFileLocationViewModel _genericFileLocationViewModel;
        private GeneralPageViewModel _generalPageViewModel;


        /// <summary>
        /// Keyed by page name. An entry is added on the first request for that name and kept until
        /// Dispose.
        /// </summary>
        private IDictionary<string, DynamicFormPageViewModel> _dynamicFormPageViewModels = new Dictionary<string, DynamicFormPageViewModel>();
        
        public ViewModelLocator()
        {
        }
        public EnterpriseServerInfoViewModel ServerInfoViewModel
        {
            get
            {
                if (_enterpriseServerInfo == null)
                {
                    // Created only on first read. Later reads return this same instance until
                    // Dispose nulls the field.
                    _enterpriseServerInfo = new EnterpriseServerInfoViewModel();
                }
                return _enterpriseServerInfo;
            }
        }
        public ProgramFileLocationViewModel ProgramFileLocationVM
        {
            get
            {
                if (_ProgramFileLocationVM == null)
                {
                    _ProgramFileLocationVM = new ProgramFileLocationViewModel();
                }
                return _ProgramFileLocationVM;
            }
        }

        public DatabaseBackupViewModel DatabaseBackupVM
        {
            get
            {
                if (_DatabaseBackupVM == null)
                {
                    _DatabaseBackupVM = new DatabaseBackupViewModel();
                }
                return _DatabaseBackupVM;
            }
        }

        public ConfigureDatabaseSizeViewModel ConfigDatabaseSizeViewModel
        {
            get
            {
                if (_configureDatabaseSizeViewModel == null)
                {
                    _configureDatabaseSizeViewModel = new ConfigureDatabaseSizeViewModel();
                }
                return _configureDatabaseSizeViewModel;
            }
        }

        public DataSourceDriverConfigViewModel DataSourceDriverConfigViewModel
        {
            get
            {
                if (_dataSourceDriverConfigViewModel == null)
                {
                    _dataSourceDriverConfigViewModel = new DataSourceDriverConfigViewModel();
                }
                return _dataSourceDriverConfigViewModel;
            }
        }

        public GenericFileLocationViewModel GenericFileLocationViewModel
        {
            get
            {
                // Uses the same lazy rule as the properties above, written with the
                // null-coalescing operator.
                return _genericFileLocationViewModel ?? (_genericFileLocationViewModel = new GenericFileLocationViewModel());
            }
        }

        public GeneralPageViewModel GeneralPageViewModel
        {
            get { return _generalPageViewModel ?? (_generalPageViewModel = new GeneralPageViewModel()); }
        }

        public DynamicFormPageViewModel GetDynamicFormPageViewModel(string dynamicPageName)
        {
            // A null page name makes the dictionary throw ArgumentNullException. Repeated calls
            // with the same name return the same instance until Dispose.
            if (!_dynamicFormPageViewModels.ContainsKey(dynamicPageName))
            {
                _dynamicFormPageViewModels.Add(dynamicPageName, new DynamicFormPageViewModel());               
            }
            return _dynamicFormPageViewModels[dynamicPageName];
        }

        #region IDisposable Members
        public void Dispose()
        {
            // Dispose(true) releases the view models, and SuppressFinalize stops the runtime from
            // finalizing this object afterwards.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path does any work; a call with false leaves everything as it is.
            if (disposing)
            {
                // Each view model is cleaned up only if it was created. The field is then nulled,
                // so a later property read would create a fresh instance.
                if (_enterpriseServerInfo != null)
                {
                    _enterpriseServerInfo.Cleanup();
                }
                _enterpriseServerInfo = null;
                if (_ProgramFileLocationVM != null)
                {
                    _ProgramFileLocationVM.Cleanup();
                }
                _ProgramFileLocationVM = null;

                if (_DatabaseBackupVM != null)
                {
                    _DatabaseBackupVM.Cleanup();
                }
                _DatabaseBackupVM = null;

                if (_configureDatabaseSizeViewModel != null)
                {
                    _configureDatabaseSizeViewModel.Cleanup();
                }
                _configureDatabaseSizeViewModel = null;

                if (_dataSourceDriverConfigViewModel != null)
                {
                    _dataSourceDriverConfigViewModel.Cleanup();
                }
                _dataSourceDriverConfigViewModel = null;

                if (_genericFileLocationViewModel != null)
                {
                    _genericFileLocationViewModel.Cleanup();
                }
                _genericFileLocationViewModel = null;

                if (_generalPageViewModel != null)
                {
                    _generalPageViewModel.Cleanup();
                }
                _generalPageViewModel = null;

                // The dictionary is cleared and set to null, so GetDynamicFormPageViewModel cannot
                // be used after Dispose.
                if (_dynamicFormPageViewModels != null)
                {
                    foreach (var dynamicFormPageViewModel in _dynamicFormPageViewModels.Values)
                    {
                        dynamicFormPageViewModel.Cleanup();
                    }
                    _dynamicFormPageViewModels.Clear();
                    _dynamicFormPageViewModels = null;
                }                                
            }
        }

        #endregion
    }

}
