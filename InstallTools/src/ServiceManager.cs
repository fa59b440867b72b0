/*
 * Collects service registrations in a process-wide static list and later applies them through a
 * handler chosen per registration type. Installed services are read from a registry-backed
 * ServiceInformationStore, where they can be started, stopped, enabled, disabled, halted, verified
 * or removed. InstallRegisteredServices sorts the list for startup, calls each handler's Install,
 * then writes the store's service manager flag, and most installed-service operations run only
 * when that flag is set. The registry root, formatter, list and delay are static, so every
 * instance shares them, and the root must be set before any store-based call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Installer.InstallerUtil;
using System.Reflection;
using System.Threading;

namespace Installer.InstallTools
{ 
    public sealed class ServiceManager
    {
        /// <summary>
        /// Static, so every ServiceManager instance adds to and reads the same list; entries stay
        /// in registration order until SortRegisteredServiceList reorders them in place.
        /// </summary>
        private static readonly List<ServiceInformation> RegisteredServices = new List<ServiceInformation>();
        /// <summary>
        /// Compared case-insensitively, so inhibiting "SvcA" also matches "svca"; adding an
        /// existing name again has no effect.
        /// </summary>
        private static readonly HashSet<string> InhibitedServiceDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cleared by every add so the next visit re-sorts; set only after SortForStartup has run,
        /// which lets repeated visits skip sorting.
        /// </summary>
        private static bool _isRegisteredServiceListSorted;

        /// <summary>
        /// Backing field for RegistryRoot, written directly by auto initialization and by the
        /// methods that swap in another root for a while.
        /// </summary>
        private static string _registryRoot;
        private static IServiceFormatter _formatter;
        /// <summary>
        /// Pause placed between consecutive handler operations on installed services; the first
        /// service gets no pause, so three services at 0.5 seconds wait 1 second in total.
        /// </summary>
        private static double _serviceOperationDelaySeconds = 0.5;

        public static bool IsInhibitedDependency(string dependency)
        {
            return InhibitedServiceDependencies.Contains(dependency);
        }

        public static bool IsSqlServerRemote { get; private set; }

        /// <summary>
        /// Parsed with Double.TryParse and the current culture; "2" sets two seconds, while "-1" or
        /// "abc" leaves the previous delay in place and only logs a warning.
        /// </summary>
        public static void SetServiceOperationDelay(string seconds)
        {
            double delay;

            if (Double.TryParse(seconds, out delay) && delay >= 0.0) {
                _serviceOperationDelaySeconds = delay;
            }
            else {
                LogWarning("Could not set service operation delay to '" + seconds + "'");
            }
        }

        /// <summary>
        /// Each construction reruns AutoInitialize, which can overwrite the shared registry root
        /// for every existing instance as well.
        /// </summary>
        public ServiceManager()
        {
            AutoInitialize();
        }

        /// <summary>
        /// Reads global properties the host has set; either part missing leaves the registry root
        /// untouched, so SetRegistryRoot is then still required.
        /// </summary>
        private static void AutoInitialize()
        {
            // Root registry key is the brand registry root followed by the display version:
            //   <globalBrandRegistryRoot>\<globalDisplayVersion>
            string rootRegistryKey = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandRegistryRoot", null);
            string displayVersion = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalDisplayVersion", null);
            if (!String.IsNullOrWhiteSpace(displayVersion) && !String.IsNullOrWhiteSpace(rootRegistryKey)) {
                _registryRoot = rootRegistryKey + "\\" + displayVersion;
                Installer.InstallerUtil.GlobalLog.LogInfo("ServiceManager auto initialize configured registry root: '{0}'", _registryRoot);
            }
            
            // The formatter is filled only when none exists, so one set by
            // InitializeServiceManager survives later constructions, unlike the registry root
            // above.
            if (_formatter == null) {
                string companyName = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandCompanyName", null);
                string productName = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandProductName", null);
                if (!String.IsNullOrWhiteSpace(companyName) && !String.IsNullOrWhiteSpace(productName)) {
                    _formatter = new VendorSpecificServiceFormatter(companyName, productName);
                    Installer.InstallerUtil.GlobalLog.LogInfo("ServiceManager auto initialize configured service formatter: '{0}'; '{1}'", companyName, productName);
                }
            }
        }

        /// <summary>
        /// Every store-based operation reads the root through this getter, so an unset or
        /// whitespace root surfaces as InvalidOperationException at the first such call rather than
        /// at construction.
        /// </summary>
        private static string RegistryRoot
        {
            get
            {
                if(String.IsNullOrWhiteSpace(_registryRoot)) {
                    throw new InvalidOperationException("The registry root has not been set. The SetRegistryRoot method must be called first.");
                }
                return _registryRoot;
            }
            // The setter does no checking; public callers go through SetRegistryRoot, which
            // rejects empty input first.
            set { _registryRoot = value; }
        }

        /// <summary>
        /// Whitespace-only input also throws ArgumentNullException; on success the root is shared
        /// by all instances and the result is always true.
        /// </summary>
        public bool SetRegistryRoot(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) {
                throw new ArgumentNullException("path");
            }
            RegistryRoot = path;
            return true;
        }

        /// <summary>
        /// Unlike AutoInitialize, this always replaces the formatter, even when one already exists.
        /// </summary>
        public bool InitializeServiceManager(string registryRoot, string manufacturer, string productName)
        {
            SetRegistryRoot(registryRoot);
            _formatter = new VendorSpecificServiceFormatter(manufacturer, productName);
            return true;
        }

        //
        // Two step install operation : Insert the registration into the registration list. Perform the actual service installation operation later.
        //
        public bool RegisterService(string serviceName, string executable, string startupType, string defaultAccount, string displayName, string dependencies, string registrationOptions, string description)
        {
            // Dependencies arrive as one string and are split by
            // ServiceInformationStore.ParseDependencies; nothing is installed here, only queued
            // for InstallRegisteredServices.
            ServiceInformation information = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.SelfRegister,
                Dependencies = ServiceInformationStore.ParseDependencies(dependencies),
                RegisterCommandOptions = registrationOptions,
                StartupType = startupType,
                DefaultAccount = defaultAccount,
                DisplayName = displayName,
                Description = description
            };
            // A name already registered, compared case-insensitively, is silently ignored, yet the
            // method still logs and returns true.
            AddServiceRegistration(information);
            
            LogAction("Registered service: " + serviceName);
            return true;
        }
        public bool RegisterDotNetService(string serviceName, string executable, string startupType, string defaultAccount, string dependencies, string registrationOptions, string displayName, string description)
        {
            // Same as RegisterService except the handler later built for it is a
            // DotNetServiceHandler.
            ServiceInformation information = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.DotNet,
                Dependencies = ServiceInformationStore.ParseDependencies(dependencies),
                RegisterCommandOptions = registrationOptions,
                StartupType = startupType,
                DefaultAccount = defaultAccount,
                DisplayName = displayName,
                Description = description
            };
            AddServiceRegistration(information);

            LogAction("Registered .NET service: " + serviceName);
            return true;
        }

        public bool RegisterCustomService(string serviceName, string executable, string startupType, string defaultAccount, string dependencies, string registerCommand, string unregisterCommand, string displayName, string description)
        {
            // Carries explicit register and unregister commands instead of registration options;
            // CustomServiceHandler later uses this entry.
            ServiceInformation information = new ServiceInformation(serviceName, executable)
            {
                RegistrationType = RegistrationType.Custom,
                Dependencies = ServiceInformationStore.ParseDependencies(dependencies),
                RegisterCommand = registerCommand,
                UnregisterCommand = unregisterCommand,
                StartupType = startupType,
                DefaultAccount = defaultAccount,
                DisplayName = displayName,
                Description = description
            };
            AddServiceRegistration(information);

            LogAction("Registered custom service: " + serviceName);
            return true;
        }

        /// <summary>
        /// Merges service entries stored under an older registry root into the in-memory
        /// registration list, so they are installed along with the current ones.
        /// </summary>
        public bool MigrateLegacyServiceRegistration(string legacyRegistryRoot)
        {
            bool success = true;

            if (String.IsNullOrWhiteSpace(legacyRegistryRoot))
            {
                LogWarning("Previous version registry root must be provided.");
                return false;
            }
            // The shared root points at the legacy root only for the duration of the merge and is
            // restored in the finally block, even if reading the store or validating an entry
            // throws.
            string oldValue = _registryRoot;
            try {
                _registryRoot = legacyRegistryRoot;
                ServiceInformationStore store = new ServiceInformationStore(legacyRegistryRoot);
                List<ServiceInformation> infoList = store.GetAllServiceInformation();
                // A legacy entry without a startup type makes ValidateServiceInformation throw
                // ArgumentException, which leaves this method after the root is restored.
                UpdateRegisteredServices(infoList);
            }
            finally {
                _registryRoot = oldValue;
            }
            return success;
        }

        public void InhibitServiceDependency(string dependency)
        {
            // "A/B" inhibits both A and B; empty input adds nothing.
            string[] inhibitList = ParseServiceList(dependency);
            foreach (string s in inhibitList) {
                InhibitedServiceDependencies.Add(s);
            }
        }

        /// <summary>
        /// Changes only the in-memory registration, so it takes effect only when called before
        /// InstallRegisteredServices.
        /// </summary>
        public bool SetServiceRestart(string serviceName, int restartSeconds)
        {
            if (String.IsNullOrWhiteSpace(serviceName)) {
                LogWarning("Service name must be provided.");
                return false;
            }

            // Zero or a negative value is still stored; the warning only records that restart is
            // disabled.
            if (restartSeconds <= 0) {
                LogWarning(string.Format("Restart value of {0} will disable service restart.", restartSeconds));
            }

            ServiceInformation info = GetRegisteredService(serviceName);
            // An unknown service is logged but treated as success, so callers cannot tell it apart
            // from an update.
            if (info == null) {
                LogWarning("Service " + serviceName + " is not registered.");
                return true;
            }

            info.RestartSeconds = restartSeconds;
            return true;
        }

        //
        // Now, second step : Perform the actual installation operation in the correct order.
        //
        public bool InstallRegisteredServices()
        {
			// Need to write the service metadata flag at the same time as we install the services.
			//   The ServiceManager is responsible for it happening in the order specified.
			bool success = VisitRegisteredServiceHandlers(
                handler =>
                {
                    // Runs in startup order because VisitRegisteredServices sorts the list first;
                    // one failing service is logged as an error and the rest are still installed.
                    LogAction("Installing service: " + handler.Service.Name);
                    handler.Install();
                },
                "Could not install service: {0}", true);
			// The flag records whether every install succeeded, and the guarded operations below
			// skip their work when it reads false. RegistryRoot must be set here, or this line
			// throws after the installs ran.
			ServiceInformationStore store = new ServiceInformationStore(RegistryRoot);
			store.SetServiceManagerFlag(success);

			return success;
        }
        /// <summary>
        /// Reads the services from the store rather than from the in-memory list, so it also
        /// removes services installed by an earlier run of the installer.
        /// </summary>
        public bool RemoveInstalledServices()
        {
            // Uninstall in the reverse order from install.
			return VisitInstalledServiceHandlers(
                false,
                handler =>
				{
					LogAction("Removing service: " + handler.Service.Name);
					handler.Uninstall();
				},
                "Could not remove service: {0}", false);
		}

        /// <summary>
        /// The parameter named RegistryRoot hides the property inside this method, so both the
        /// check and the call use the caller's value.
        /// </summary>
        public bool RemoveServiceVersion(string RegistryRoot, string serviceName)
        {
            if (String.IsNullOrWhiteSpace(serviceName))
            {
                LogWarning("Service name must be provided.");
                return false;
            }

            if (String.IsNullOrWhiteSpace(RegistryRoot))
            {
                LogWarning("Previous version registry root must be provided.");
                return false;
            }

            // The given root replaces the shared one only while the uninstall runs.
            return UnregisterService(RegistryRoot, serviceName);
        }

        public bool RemoveCurrentServiceVersion(string serviceName)
        {
            if (String.IsNullOrWhiteSpace(serviceName))
            {
                LogWarning("Service name must be provided.");
                return false;
            }

            // Null makes UnregisterService keep the current shared root.
            return UnregisterService(null, serviceName);
        }

        /// <summary>
        /// Takes a '/'-separated list such as "A/B"; empty input is a no-op that reports success.
        /// </summary>
        public bool StartService(string serviceNameList, int startTimeoutSeconds)
        {
            if (String.IsNullOrWhiteSpace(serviceNameList))
            {
                return true;
            }

            bool success = true;
            string[] inputList = ParseServiceList(serviceNameList);
            ServiceInformationStore store = new ServiceInformationStore(RegistryRoot);

            // Each service runs inside SafeActionWrapper, so one failure turns the result false
            // without stopping the remaining services.
            foreach (string serviceName in inputList) {
                success &= SafeActionWrapper(
                    () =>
                        {
                            LogAction("Starting service: " + serviceName);
                            ServiceInformation info = store.GetServiceInformation(serviceName);
                            if (info == null)
                            {
                                // A service with no store entry is skipped and still counts as
                                // success.
                                return;
                            }
                            GetServiceHandler(info).Start(startTimeoutSeconds);
                        },
                        "Could not start service: {0}.",
                        serviceName);
            }
            return success;
        }

        /// <summary>
        /// Mirror of StartService: services are stopped in the given list order, not in shutdown
        /// order, and missing entries are skipped as successes.
        /// </summary>
        public bool StopService(string serviceNameList, int stopTimeoutSeconds)
        {
            if (String.IsNullOrWhiteSpace(serviceNameList))
            {
                return true;
            }

            bool success = true;
            string[] inputList = ParseServiceList(serviceNameList);
            ServiceInformationStore store = new ServiceInformationStore(RegistryRoot);

            foreach (string serviceName in inputList) {
                success &= SafeActionWrapper(
                    () =>
                    {
                        LogAction("Stopping service: " + serviceName);
                        ServiceInformation info = store.GetServiceInformation(serviceName);
                        if (info == null)
                        {
                            return;
                        }
                        GetServiceHandler(info).Stop(stopTimeoutSeconds);
                    },
                    "Could not stop service: {0}", serviceName);
            }
            return success;
        }

        /// <summary>
        /// When the store was not written by InstallRegisteredServices, the guard logs and this
        /// returns true without touching any service.
        /// </summary>
        public bool StopInstalledServices(int timeoutSeconds)
        {
            if(!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name)) {
                return true;
            }

            // false visits services in reverse startup order, so a service stops before the
            // services it starts after.
            return VisitInstalledServiceHandlers(
                false,
                handler =>
                {
                    LogAction("Stopping service: " + handler.Service.Name);
                    handler.Stop(timeoutSeconds);
                },
                "Could not stop service: {0}", false);
        }

        public bool StartInstalledServices(int timeoutSeconds)
        {
            if(!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name)) {
                return true;
            }

            // Startup order, so a service is started only after the services sorted ahead of it.
            return VisitInstalledServiceHandlers(
                true,
                handler =>
                {
                    // Services whose handler reports no automatic start are left stopped and are
                    // not counted as failures.
                    if (!handler.AutoStart())
                    {
                        return;
                    }
                    LogAction("Starting service: " + handler.Service.Name);
                    handler.Start(timeoutSeconds);
                },
                "Could not start service: {0}", false);
        }

        public bool DisableInstalledServices()
        {
            if(!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name)) {
                return true;
            }

            // Reverse startup order, like the other shutdown-style operations.
            return VisitInstalledServiceHandlers(
                false,
                handler =>
                {
                    LogAction("Disabling service: " + handler.Service.Name);
                    handler.Disable();
                },
                "Could not disable service: {0}", false);
        }

        public bool HaltInstalledServices(int timeoutSeconds)
        {
            if(!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name)) {
                return true;
            }

            // Each service is disabled first and then stopped; if Disable throws, Stop is not
            // reached for that service.
            return VisitInstalledServiceHandlers(
                false,
                handler =>
                {
                    LogAction("Halting service: " + handler.Service.Name);
                    handler.Disable();
                    handler.Stop(timeoutSeconds);
                },
                "Could not halt service: {0}", false);
        }

        public bool EnableInstalledServices()
        {
            if(!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name)) {
                return true;
            }

            // Startup order, matching StartInstalledServices.
            return VisitInstalledServiceHandlers(
                true,
                handler => {
                    LogAction("Enabling service: " + handler.Service.Name);
                    handler.Enable();
                },
                "Could not enable service: {0}", false);
        }

        /// <summary>
        /// Checks only that each in-memory registration exists on the machine; it neither starts
        /// nor changes anything.
        /// </summary>
        public bool VerifyRegisteredServices()
        {
            bool verified = true;

            // A missing service sets verified to false without throwing, while an exception, such
            // as an unknown registration type, sets visitSuccess false instead; either one fails
            // the result.
            bool visitSuccess = VisitRegisteredServiceHandlers(
                handler =>
                    {
                        if (handler.Exists()) {
                            return;
                        }

                        verified = false;
                        LogError("Registered service " + handler.Service.Name + " was not found.");
                    },
                "Could not verify registered service: {0}");

            return verified && visitSuccess;
        }

        public bool VerifyInstalledServices(bool checkIfRunning)
        {
            if(!ManagedServiceGuard(MethodBase.GetCurrentMethod().Name)) {
                return true;
            }

            bool verified = true;

            // true passes errors to the log at Error level instead of Warning.
            bool visitSuccess = VisitInstalledServiceHandlers(
                true,
                handler =>
                {
                    if (!handler.Exists())
                    {
                        verified = false;
                        LogError("Installed service " + handler.Service.Name + " was not found.");
                        return;
                    }

                    // The running check applies only to services meant to start automatically, so
                    // a stopped manual-start service still verifies.
                    if (checkIfRunning && handler.AutoStart() && !handler.IsRunning())
                    {
                        verified = false;
                        LogError("Installed service " + handler.Service.Name + " is not running.");
                    }
                },
                "Could not verify installed service: {0}", true);

            return verified && visitSuccess;
        }

        public bool LogServiceStatus()
        {
            // Short-circuits: when the registration status fails, the installed status is not
            // logged.
            return LogServiceRegistrationStatus() && LogServiceInstallStatus();
        }

        public bool LogServiceRegistrationStatus()
        {
            // The heading is the first line, followed by one line per service from
            // ServiceInformation.ToString, all written as one audit entry.
            List<string> status = new List<string>() { "Registered Service Status" };

            bool success = VisitRegisteredServices(service =>
                {
                    status.Add(service.ToString());
                });
			GlobalLog.Log(GlobalLog.LogLevel.Audit, string.Join(Environment.NewLine, status));

            return success;
        }

        public bool LogServiceInstallStatus()
        {
            // Building the heading reads RegistryRoot, so this throws before any service is read
            // when the root is unset.
            List<string> status = new List<string>() { "Installed Service Status (" + RegistryRoot + ")" };

            bool success = VisitInstalledServices(true, service =>
                {
                    status.Add(service.ToString());
                });
			GlobalLog.Log(GlobalLog.LogLevel.Audit, string.Join(Environment.NewLine, status));

            return success;
        }

        /// <summary>
        /// A null or empty list applies the account to every installed service in reverse startup
        /// order; otherwise only the named services are changed.
        /// </summary>
        public bool SetServiceUserAccount(string account, string password, string serviceNameList)
        {
            bool success = true;

            if (String.IsNullOrEmpty(serviceNameList))
            {
                success = VisitInstalledServiceHandlers(false, handler =>
                    {
                        LogAction("Setting user account on: " + handler.Service.Name);
                        handler.SetServiceUserAccount(account, password);
                    },
                    "Could not set user account on service: {0}");
				Installer.InstallerUtil.GlobalLog.LogInfo("Updated account info for installed services");
            }
            else
            {
                // Unlike ParseServiceList, this split keeps empty segments, so "A//B" also
                // produces an empty name that is looked up in the store.
                string[] inputList = serviceNameList.Split('/');
                var store = new ServiceInformationStore(RegistryRoot);

                foreach (string serviceName in inputList) {
                    success &= SafeActionWrapper(
                        () =>
                            {
                                LogAction("Setting user account on service: " + serviceName);
                                ServiceInformation info = store.GetServiceInformation(serviceName);
                                // Names with no store entry are skipped and count as success.
                                if (info == null)
                                {
                                    return;
                                }
                                GetServiceHandler(info).SetServiceUserAccount(account, password);
                            },
                            "Could not set user account on service: {0}",
                            serviceName);
					Installer.InstallerUtil.GlobalLog.LogInfo("Updated account info for service {0}", serviceName);
                }
            }
            return success;
        }

        /// <summary>
        /// Clears every stored service entry under the current root but leaves the services
        /// themselves installed.
        /// </summary>
        public bool RemoveAllServiceMetadata()
        {
            var store = new ServiceInformationStore(RegistryRoot);
            foreach (var service in store.GetServiceInformation()) {
                store.RemoveServiceInformation(service.Name);
            }
            return true;
        }

        public bool RemoveServiceMetadata(string serviceNameList)
        {
            // Rejects empty input with an exception, unlike StartService and StopService, which
            // treat it as a no-op.
            if (String.IsNullOrWhiteSpace(serviceNameList)) {
                throw new ArgumentNullException("serviceNameList");
            }

            // Names absent from the store are passed to RemoveServiceInformation unchanged.
            string[] inputList = ParseServiceList(serviceNameList);
            var store = new ServiceInformationStore(RegistryRoot);
          
            foreach (string serviceName in inputList) {
                store.RemoveServiceInformation(serviceName);
            }
            return true;
        }

        public bool HaltPreviousVersionServices(int timeoutSeconds)
        {
            // Assume nothing by returning true if things are not what we expect.
            // That way if things go wrong, install can continue on its overly optimistic way.
			string oldRegistryRootKey = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalUpgradeFromRegKey", null);

            if (String.IsNullOrWhiteSpace(oldRegistryRootKey)) {
                Installer.InstallerUtil.GlobalLog.LogInfo("Registry key for previous version was not found. No services were halted.");
                return true;
            }

            // The previous version's root comes from a global property, not from the shared root.
            var store = new ServiceInformationStore(oldRegistryRootKey);

            // Only services whose metadata carries the service manager flag are halted; otherwise
            // this returns true without touching any service.
            if (!IsServiceMetadataManaged(store)) {
                Installer.InstallerUtil.GlobalLog.LogInfo("Previous version of service metadata was not generated by ServiceManager. No services were halted.");
                return true;
            }
        
			var infoList = store.GetServiceInformation().ToList();
            // Shutdown order comes from SortForShutdown rather than from reversing the startup
            // order.
            infoList.SortForShutdown();
            // No per-service catch here: an exception from Disable or Stop leaves the loop and
            // skips the remaining services.
            foreach (var info in infoList)
            {
                var handler = GetServiceHandler(info);
                handler.Disable();
                handler.Stop(timeoutSeconds);
            }

            return true;
        }

        /// <summary>
        /// The returned list is a read-only snapshot; registrations added later do not appear in
        /// it.
        /// </summary>
        public static IEnumerable<ServiceInformation> GetRegisteredServices(bool sorted)
        {
            // false returns the list in its current order, which is registration order only if no
            // visit has sorted it yet.
            if (sorted)
            {
                SortRegisteredServiceList();
            }
            
            List<ServiceInformation> copy = new List<ServiceInformation>();
            foreach (ServiceInformation sobj in RegisteredServices) {
                copy.Add(sobj);
            }

            return copy.AsReadOnly();
        }

        /// <summary>
        /// The next registration after a clear gets index 1 again, because the index is derived
        /// from the list count.
        /// </summary>
        public void ClearRegisteredServices()
        {
            RegisteredServices.Clear();
        }

        public bool IsServiceMetadataManaged()
        {
            return IsServiceMetadataManaged(RegistryRoot);
        }

        /// <summary>
        /// Returns false with an info log when the flag is missing or false; callers turn that into
        /// a skipped operation reported as success.
        /// </summary>
        public bool ManagedServiceGuard(string operation)
        {
			bool isManaged = IsServiceMetadataManaged();
			if (!isManaged) {
				Installer.InstallerUtil.GlobalLog.LogInfo("Operation " + operation + " will not be performed because the installed service metadata is not managed.");
			}
            return isManaged;
        }

        /// <summary>
        /// The shared root is swapped because GetServiceHandler and RegistryRoot read it; the
        /// finally block restores it whether the uninstall succeeds or throws.
        /// </summary>
        private bool UnregisterService(string registryRoot, string serviceName)
        {
            string oldValue = _registryRoot;
            try {
                if (!String.IsNullOrWhiteSpace(registryRoot)) {
                    _registryRoot = registryRoot;
                }
                ServiceInformationStore store = new ServiceInformationStore(RegistryRoot);

                bool success = true;
                // SafeActionWrapper turns any exception into a logged warning and false, so this
                // method does not throw for handler failures.
                success &= SafeActionWrapper(
                    () =>
                        {
                            LogAction("Removing service: " + serviceName);
                            ServiceInformation info = store.GetServiceInformation(serviceName);
                            if (info == null)
                            {
                                return;
                            }
                            GetServiceHandler(info).Uninstall();
                        },
                        "Could not remove service: {0}",
                        serviceName);
                return success;
            }
            finally {
                _registryRoot = oldValue;
            }
        }

        private static bool IsServiceMetadataManaged(string registryRoot)
        {
            return IsServiceMetadataManaged(new ServiceInformationStore(registryRoot));
        }

        /// <summary>
        /// An InvalidOperationException while reading the flag counts as not managed; any other
        /// exception passes on to the caller.
        /// </summary>
        private static bool IsServiceMetadataManaged(ServiceInformationStore store)
        { 
            try {
                return store.GetServiceManagerFlag();
            }
            catch (InvalidOperationException) {
                return false;
            }
        }

        /// <summary>
        /// Duplicate names, compared case-insensitively, return before validation, so a second
        /// registration with a missing startup type is ignored rather than rejected.
        /// </summary>
        private void AddServiceRegistration(ServiceInformation information)
        {
            if (IsServiceRegistered(information)) {
                return;
            }
            ValidateServiceInformation(information);

            // The index is one-based: with three entries registered, the next one gets 4.
            information.RegistrationIndex = RegisteredServices.Count + 1;
            RegisteredServices.Add(information);
            _isRegisteredServiceListSorted = false;
        }

        /// <summary>
        /// Entries already registered are passed to UpdateEmptyServiceInformation on the matching
        /// registration; unregistered ones are added only when their name starts with the fixed
        /// prefix below, and all others are ignored.
        /// </summary>
        private void UpdateRegisteredServices(List<ServiceInformation> infoList)
        {
            foreach (ServiceInformation info in infoList) {
                if(IsServiceRegistered(info)) {
                    GetRegisteredService(info.Name).UpdateEmptyServiceInformation(info);
                }
                else if (info.Name.StartsWith("RENVETRO_"))
                {
                    AddServiceRegistration(info);
                }
            }
        }

        private void ValidateServiceInformation(ServiceInformation information)
        {
            if (information == null) {
                throw new ArgumentNullException("information");
            }

            // Only null and the startup type are checked; name and executable go unchecked here.
            if (String.IsNullOrWhiteSpace(information.StartupType)) {
                throw new ArgumentException("Service must have a startup type.");
            }
        }

        private static bool IsServiceRegistered(ServiceInformation serviceInformation)
        {
            return RegisteredServices.Any(s => s.Name.Equals(serviceInformation.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static ServiceInformation GetRegisteredService(string serviceName)
        {
            // SingleOrDefault would throw on two matches, but AddServiceRegistration keeps names
            // unique ignoring case, so at most one entry matches and null means not registered.
            return RegisteredServices.SingleOrDefault(registered => registered.Name.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sorts in place, so GetRegisteredServices and every visitor see the same order
        /// afterwards.
        /// </summary>
        private static void SortRegisteredServiceList()
        {
            if (_isRegisteredServiceListSorted) {
                return;
            }
            RegisteredServices.SortForStartup();
            _isRegisteredServiceListSorted = true;
        }

        /// <summary>
        /// Always visits in sorted order; an exception from one service is logged, marks the result
        /// false and does not stop the loop.
        /// </summary>
        private static bool VisitRegisteredServices(Action<ServiceInformation> visitor, string errorFormat = null, bool logError = false)
        {
            bool success = true;

            SortRegisteredServiceList();
            foreach (ServiceInformation service in RegisteredServices) {
                try {
                    visitor(service);
                }
                catch (Exception e) {
                    // logError picks Error over Warning; without an errorFormat, a generic message
                    // naming the service is used.
                    var logLevel = logError ? GlobalLog.LogLevel.Error : GlobalLog.LogLevel.Warning;
                    string format = errorFormat ?? "Processing registered service: {0}";
                    GlobalLog.Log(logLevel, e, format, service.Name);
                    success = false;
                }
            }
            return success;
        }

        private bool VisitRegisteredServiceHandlers(Action<IServiceHandler> visitor, string errorFormat = null, bool logError = false)
        {
            // Building the handler inside the visitor means an unknown registration type is caught
            // and logged like any other per-service failure.
            return VisitRegisteredServices(service => {
                IServiceHandler handler = GetServiceHandler(service);
                visitor(handler);
            }, errorFormat, logError);
        }

        /// <summary>
        /// Reads the store fresh on every call, so it sees what is installed now, not the in-memory
        /// registrations.
        /// </summary>
        private bool VisitInstalledServices(bool startupOrder, Action<ServiceInformation> visitor, string errorFormat = null, bool logError = false)
        {
            bool success = true;

            var store = new ServiceInformationStore(RegistryRoot);
            var infoList = new List<ServiceInformation>(store.GetServiceInformation());
            // Reverse order is the exact reverse of startup order: for a startup order A, B, C,
            // shutdown visits C, B, A.
            infoList.SortForStartup();
            if (!startupOrder) {
                infoList.Reverse();
            }
            foreach (ServiceInformation info in infoList) {
                try {
                    visitor(info);
                }
                catch (Exception e) {
                    var logLevel = logError ? GlobalLog.LogLevel.Error : GlobalLog.LogLevel.Warning;
                    string format = errorFormat ?? "Processing installed service: {0}";
                    GlobalLog.Log(logLevel, e, format, info.Name);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// The flag is captured by the lambda, so the delay runs before every service except the
        /// first, even after a failed one.
        /// </summary>
        private bool VisitInstalledServiceHandlers(bool startupOrder, Action<IServiceHandler> visitor, string errorFormat = null, bool logError = false)
        {
            bool isFirstOperation = true;
            return VisitInstalledServices(startupOrder, service => {
                if (!isFirstOperation) {
                    Thread.Sleep(TimeSpan.FromSeconds(_serviceOperationDelaySeconds));
                }
                isFirstOperation = false;

                IServiceHandler handler = GetServiceHandler(service);
                visitor(handler);
            }, errorFormat, logError);
        }

        private IServiceHandler GetServiceHandler(ServiceInformation serviceInformation)
        {
            // Each handler gets its own new store under the current shared root, which is why the
            // root swaps above must happen before handlers are created.
            var serviceInformationStore = new ServiceInformationStore(RegistryRoot);
            switch (serviceInformation.RegistrationType)
            {
                case RegistrationType.SelfRegister:
                    return new SelfRegisteringServiceHandler(serviceInformation, serviceInformationStore, _formatter);
                case RegistrationType.DotNet:
                    return new DotNetServiceHandler(serviceInformation, serviceInformationStore, _formatter);
                case RegistrationType.Custom:
                    return new CustomServiceHandler(serviceInformation, serviceInformationStore, _formatter);
                default:
                    // Thrown inside the visitors, where it is caught and logged rather than
                    // aborting the whole run.
                    throw new ArgumentOutOfRangeException("serviceInformation", string.Format("Unknown registration type: {0}.", serviceInformation.RegistrationType));
            }
        }

        private static string[] ParseServiceList(string serviceNameListInput)
        {
            if (String.IsNullOrWhiteSpace(serviceNameListInput))
            {
                return new string[0];
            }
            // Empty segments are dropped, so "A//B/" yields just A and B.
            return serviceNameListInput.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Reports failure as false after logging a warning, so callers can combine results with
        /// &amp;= and keep going.
        /// </summary>
        private static bool SafeActionWrapper(Action action, string errorFormat, params object[] errorArgs)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Warning, e, errorFormat, errorArgs);
                return false;
            }
        }

        private static void LogAction(string msg)
        {
            // Audit level, tagged with the class name so these messages can be grouped by source.
            GlobalLog.Log(typeof(ServiceManager).Name, GlobalLog.LogLevel.Audit, msg);
        }

        private static void LogWarning(string msg)
        {
            GlobalLog.Log(typeof(ServiceManager).Name, GlobalLog.LogLevel.Warning, msg);
        }

        private static void LogError(string msg)
        {
            GlobalLog.Log(typeof(ServiceManager).Name, GlobalLog.LogLevel.Error, msg);
        }
    }
}
