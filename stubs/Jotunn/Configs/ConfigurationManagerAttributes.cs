// Stand-in for Jotunn's ConfigurationManagerAttributes: not the library; only what the mod sets.
namespace Jotunn.Configs
{
    // passed as a tag of a config entry's description; admin-only entries are the server's to set
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}
