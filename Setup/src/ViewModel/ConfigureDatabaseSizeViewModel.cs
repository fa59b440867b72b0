/*
 * Holds four growth values, for the data and the system-log database files, and moves them between
 * an XML page configuration, a shared GlobalPropertyStore and the bound view. SetInitValue seeds
 * each value from a DefaultValue attribute in the configuration unless the store already holds a
 * nonzero value. SetInitValueFromGlobal copies the store values straight across.
 * VerifyAndSaveValue writes them back only when none of them is zero. Zero serves throughout as
 * the marker for a value that has not been set.
 */
using GalaSoft.MvvmLight;
using System.Xml.Linq;
using Installer.SetupInfoInnerPages;
using System;

namespace Installer.ViewModel
{
    public class ConfigureDatabaseSizeViewModel: ViewModelBase
    {
        private EEMConfigDbSizePage _Owner;
        private int _dataGrowDataFile;
        private int _dataGrowLogFile; 
        private int _systemLogGrowDataFile;
        private int _systemLogGrowLogFile;

        public EEMConfigDbSizePage Owner { get => _Owner; set => _Owner = value; }

        public Int32 DataGrowDataFile
        { 
            get => _dataGrowDataFile;
            set
            {
                // An equal value returns early, so writing the same number again raises no change
                // notification and bound controls are not refreshed for nothing.
                if (_dataGrowDataFile == value) { return; }
                _dataGrowDataFile = value;
                RaisePropertyChanged("DataGrowDataFile");
            }
        }

        public Int32 DataGrowLogFile
        {
            get => _dataGrowLogFile;
            set
            {
                if (_dataGrowLogFile == value) { return; }
                _dataGrowLogFile = value;
                RaisePropertyChanged("DataGrowLogFile");
            }
        }

        public Int32 SystemLogGrowDataFile
        {
            get => _systemLogGrowDataFile;
            set
            {
                if (_systemLogGrowDataFile == value) { return; }
                _systemLogGrowDataFile = value;
                RaisePropertyChanged("SystemLogGrowDataFile");
            }
        }

        public int SystemLogGrowLogFile
        {
            get => _systemLogGrowLogFile;
            set
            {
                if (_systemLogGrowLogFile == value) { return; }
                _systemLogGrowLogFile = value;
                RaisePropertyChanged("SystemLogGrowLogFile");
            }
        }

        /// <summary>
        /// Copies all four store values unconditionally, zeros included, so a store value of 0
        /// shows as 0 here rather than falling back to any XML default.
        /// </summary>
        internal void SetInitValueFromGlobal(GlobalPropertyStore globalProp)
        {
            DataGrowDataFile = globalProp.GlobalDataGrowDataFile;
            DataGrowLogFile = globalProp.GlobalDataGrowLogFile;
            SystemLogGrowDataFile = globalProp.GlobalSystemLogGrowDataFile;
            SystemLogGrowLogFile = globalProp.GlobalSystemLogGrowLogFile;

        }

        internal bool VerifyAndSaveValue(GlobalPropertyStore globalProp)
        {
            // Zero means unset, so one zero rejects the whole set and leaves the store untouched.
            // Example: 10, 5, 0, 8 returns false. Negative values are not checked and pass.
            if (DataGrowDataFile == 0 ||
                DataGrowLogFile == 0 ||
                SystemLogGrowDataFile == 0 ||
                SystemLogGrowLogFile == 0)
            {
                return false;
            }
            globalProp.GlobalDataGrowDataFile = DataGrowDataFile;
            globalProp.GlobalDataGrowLogFile = DataGrowLogFile;
            globalProp.GlobalSystemLogGrowDataFile = SystemLogGrowDataFile;
            globalProp.GlobalSystemLogGrowLogFile = SystemLogGrowLogFile;

            return true;

        }

        /// <summary>
        /// Does nothing when the page configuration has no SlideMarks element, and the properties
        /// keep their current values. A nonzero store value wins over the XML default. Example:
        /// store 0 and XML "64" gives 64, while store 32 gives 32.
        /// </summary>
        internal void SetInitValue(XElement xmlPageConfig, GlobalPropertyStore globalProp)
        {
            XElement xSliderMarks = xmlPageConfig.Element("SlideMarks");
            if (xSliderMarks != null)
            {
                int dataGrowDataFile;
                SetDefaultValueBasedOnXml(xSliderMarks, "DataGrowDataFile", out dataGrowDataFile);
                DataGrowDataFile = globalProp.GlobalDataGrowDataFile == 0 ? dataGrowDataFile : globalProp.GlobalDataGrowDataFile;

                int dataGrowLogFile;
                SetDefaultValueBasedOnXml(xSliderMarks, "DataGrowLogFile", out dataGrowLogFile);
                DataGrowLogFile = globalProp.GlobalDataGrowLogFile == 0 ? dataGrowLogFile : globalProp.GlobalDataGrowLogFile;

                int systemLogGrowDataFile;
                // The XML tag here is SyslogGrowDataFile, which differs from the property name,
                // and the next lookup follows the same pattern.
                SetDefaultValueBasedOnXml(xSliderMarks, "SyslogGrowDataFile", out systemLogGrowDataFile);
                SystemLogGrowDataFile = globalProp.GlobalSystemLogGrowDataFile == 0 ? systemLogGrowDataFile : globalProp.GlobalSystemLogGrowDataFile;

                int systemLogGrowLogFile;
                SetDefaultValueBasedOnXml(xSliderMarks, "SyslogGrowLogFile", out systemLogGrowLogFile);
                SystemLogGrowLogFile = globalProp.GlobalSystemLogGrowLogFile == 0 ? systemLogGrowLogFile : globalProp.GlobalSystemLogGrowLogFile;
            }
        }

        /// <summary>
        /// The out value stays 0 when the tag is missing. It also stays 0 when the attribute is
        /// absent, because casting a null attribute gives a null string and int.Parse throws
        /// ArgumentNullException. Text that is not a number, or is outside the int range, also
        /// leaves 0. Example: "abc" yields 0, which VerifyAndSaveValue later rejects unless the
        /// user changes it.
        /// </summary>
        internal static void SetDefaultValueBasedOnXml(XElement xSliderMarks, string tagName, out int defaultValue)
        {
            defaultValue = 0;
            XElement element = xSliderMarks.Element(tagName);
            if (element != null)
            {
                try
                {
                    defaultValue = int.Parse((string)element.Attribute("DefaultValue"));
                }
                catch (ArgumentNullException)
                {
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
        }
    }
}
