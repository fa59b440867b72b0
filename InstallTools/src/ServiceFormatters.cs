namespace Installer.InstallTools
{
    /// <summary>
    /// Gives the display name set in the service control manager.
    /// </summary>
    public interface IServiceFormatter
    {
        string FormatDisplayName( ServiceInformation service );
    }

    /// <summary>
    /// The display name, or the service name when none is set.
    /// </summary>
    public class DefaultServiceFormatter : IServiceFormatter
    {
        public virtual string FormatDisplayName( ServiceInformation service )
        {
            return string.IsNullOrWhiteSpace( service.DisplayName ) ? service.Name : service.DisplayName;
        }
    }

    /// <summary>
    /// Prefixes the display name with "company product", so users can tell which services belong
    /// to the application; a name that already starts with that prefix is kept as it is.
    /// </summary>
    public class VendorSpecificServiceFormatter : DefaultServiceFormatter
    {
        readonly string _prefix;

        public VendorSpecificServiceFormatter( string companyName, string productName )
        {
            _prefix = companyName + " " + productName;
        }

        public override string FormatDisplayName( ServiceInformation service )
        {
            var name = base.FormatDisplayName( service );
            return name.StartsWith( _prefix ) ? name : _prefix + " " + name;
        }
    }
}
