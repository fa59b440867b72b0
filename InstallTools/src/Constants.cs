using System;

namespace Installer.InstallTools
{
    /// <summary>
    /// Class defined anyone consuming the ConfigProcessor library to use the same
    /// action names, whether they be Actions performed upon the install or upon
    /// steps being completed.
    /// </summary>
    public static class Constants
    {

        /// <summary>
        /// Every value here is a compile-time constant, so it is copied into each consuming
        /// assembly. Changing a value means rebuilding every consumer, or old and new names will be
        /// mixed.
        /// </summary>
        public const string SuppressGlobalPropertySave = "SuppressGlobalPropertySave";

        public const string GlobalAction_Install = "Install";
        public const string GlobalAction_Upgrade = "Upgrade";
        public const string GlobalAction_Uninstall = "Uninstall";
        /// <summary>
        /// This key sits among the action names but has no GlobalAction_ prefix, so code that
        /// treats all GlobalAction_ members as actions will not pick it up.
        /// </summary>
        public const string IsReconfiguring = "IsReconfiguring";
        public const string GlobalAction_PasswordReset = "PasswordReset";
        public const string GlobalAction_Modify = "Modify";
        public const string GlobalAction_ExportSystemKey = "ExportSystemKey";
        public const string GlobalAction_ImportSystemKey = "ImportSystemKey";

        /// <summary>
        /// Names of page elements
        /// </summary>
        public const string PageName_AttributeName = "PageName";
        /// <summary>
        /// Node and attribute names must match the configuration markup exactly, case included.
        /// </summary>
        public const string Page_NodeName = "Page";
        public const string SubPage_NodeName = "SubPage";
        public const string ConfigXml_NodeName = "ConfigXml";
        public const string FlowControl_NodeName = "FlowControl";
        public const string StepUIName_AttributeName = "StepUIName";
        public const string PageUIName_AttributeName = "PageUIName";
        public const string HelpUri_AttributeName = "HelpUri";
        public const string Uri_AttributeName = "Uri";
        public const string SavedStatus_NodeName = "SavedStatus";
        public const string CurrentStepNumber_NodeName = "CurrentStepNumber";

        /// <summary>
        /// Install globals element names
        /// </summary>
        public const string InstallGlobal_NodeName = "InstallGlobal";
        public const string ProductGuid_NodeName = "ProductGuid";
        public const string CompanyName_NodeName = "CompanyName";
        public const string Branding_NodeName = "Branding";
        /// <summary>
        /// This is the element name inside Branding, while the property-store key for the same
        /// setting is GlobalPropertyStore_Copyright ("globalCopyright"). Keep the two distinct.
        /// </summary>
        public const string Branding_Copyright_NodeName = "Copyright";
        public const string PointOfNoReturn_NodeName = "PointOfNoReturn";
        public const string PageToShowOnResume_NodeName = "PageToShowOnResume";


        /// <summary>
        /// Name of the property store that will hold all global settings that need to be embeded in
        /// product's branding... the end product being an msi
        /// </summary>
        public const string GlobalPropertyStore_PropertyName = "GlobalProp";
        public const string MainPath_PropertyName = "MainPath";
        public const string NameAttributeName = "Name";
        public const string ValueAttributeName = "Value";
        /// <summary>
        /// Unlike the other node names, this one starts with a lowercase letter, so it must be
        /// written "globalProperty" exactly.
        /// </summary>
        public const string GlobalPropertyElementName = "globalProperty";

        /// <summary>
        /// To support property searches of the Branding property store
        /// </summary>

        public const string GlobalPropertyStore_ApplicationLanguage = "globalApplicationLanguage";
        public const string GlobalPropertyStore_Copyright = "globalCopyright";

        /// <summary>
        /// Any value joined with this separator cannot itself contain '|', or splitting it will
        /// yield extra parts.
        /// </summary>
        public const char PipeSeparatorCharacter = '|';

        public const string Locator_ViewModel = "Locator";
        public const string WindowsAuthenticationMode = "WindowsAuthenticationMode";

    }
}
