// Stand-in for the Crucible framework: the bare `Crucible` namespace, imported by the plug-in but otherwise unused.
namespace Crucible
{
    internal static class NamespacePlaceholder
    {
    }
}
