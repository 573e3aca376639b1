// Stand-in for Jotunn's plugin class: not the library; only the GUID the mod depends on.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
