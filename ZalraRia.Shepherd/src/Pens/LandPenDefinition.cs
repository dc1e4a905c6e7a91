namespace ZalraRia.Shepherd.Pens
{
    /// <summary>The land pen piece: its names, recipe, size and capacity limits.</summary>
    public static class LandPenDefinition
    {
        public const string Prefab = "shepherd_land_pen";
        public const string NativeGate = "wood_gate";
        public const string DefaultRecipe = "Wood:30, Resin:4";
        public const string Station = "piece_workbench";
        public const int DefaultCapacity = 12;
        public const int MaximumCapacity = 100;
        public const float Width = 6f;
        public const float Length = 6f;
        public const float Height = 3f;
        public const float RailHeight = 1.5f;
        public const string NameKey = "piece_land_pen";
        public const string DescriptionKey = "piece_land_pen_description";
        public const string CapacityKey = "land_pen_capacity";

        /// <summary>Clamps a configured capacity to zero through MaximumCapacity.</summary>
        public static int Capacity(int value)
        {
            // For example, -3 becomes 0 and 150 becomes 100. A result of 0 leaves PenCapacity on
            // the native limit.
            if (value < 0) return 0;
            return value <= MaximumCapacity ? value : MaximumCapacity;
        }
    }

    public static class PenCapacity
    {
        /// <summary>A positive pen capacity overrides the native limit; otherwise the native
        /// limit holds.</summary>
        public static int Maximum(int native, int? pen) =>
            pen == null || pen.Value <= 0 ? native : pen.Value;
    }
}
