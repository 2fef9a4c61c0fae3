// Stand-in for the game server: namespaces of the game's side libraries that the agent imports without naming a type.
namespace LogLibrary
{
    internal static class LogLibraryStandIn { }
}

namespace Noemax.GZip
{
    internal static class GZipStandIn { }
}
