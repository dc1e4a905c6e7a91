/*
 * Declares IgnoresAccessChecksToAttribute, which the runtime honours to let this assembly reach
 * non-public members of the named assemblies, beside the husbandry key strings and two option
 * enums.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// AllowMultiple lets one assembly name several target assemblies, one attribute each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    public static class Keys
    {
        public const string CalmBrokenBy = "shepherd.calm_broken_by";
        public const string CalmBrokenAt = "shepherd.calm_broken_at";
        public const string ContentUntil = "shepherd.content_until";
        public const string RpcPet = "shepherd.pet";
    }

    public enum LoreDetail
    {
        Compact,
        Full
    }

    public enum ContainerSelection
    {
        AllExceptDenied,
        MarkedOnly
    }
}
