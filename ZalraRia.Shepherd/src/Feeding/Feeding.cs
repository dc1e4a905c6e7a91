/*
 * Declares two plain enums: the feeder kinds and the container selection modes.
 */
namespace ZalraRia.Shepherd.Feeding
{
    public enum FeederKind
    {
        Trough,
        Container,
    }

    public enum ContainerSelectionMode
    {
        AllExceptDenied,
        MarkedOnly,
    }
}
