/*
 * Declares a contract with a web-config update method, a URL-encoding method, five name-keyed
 * string getters (one of which takes format arguments) and a setter that takes a language ID.
 */
namespace Installer.InstallTools
{
	public interface I_CommonClass
	{
		bool UpdateWebConfig(string FileName, string custName, string companyName, string virtualRoot);

		string UrlEncodeString(string str);

		string GetGeneralString(string strName);

		string GetLogString(string strName);

		string GetLogString(string strName, params object[] Args);

		string GetISDialogString(string strName);

		string GetInstallerSetupLogString(string strName);

		void SetCultureInfoID(int langID);
	}
}
