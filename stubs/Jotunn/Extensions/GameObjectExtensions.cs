// Stand-in for Jotunn's extension methods: not the library. The mod imports the namespace but calls none of them.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
