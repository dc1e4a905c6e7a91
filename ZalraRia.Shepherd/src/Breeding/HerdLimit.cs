using System;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>Everything the herd-limit decision needs, read by the caller from game state.</summary>
    public readonly struct HerdInput
    {
        public HerdInput(int vanillaMax, int count, double herdSizeAt100, double keeperLevel,
            bool unlimited, bool strict)
        {
            // A negative maximum or count is read as zero.
            VanillaMax = Math.Max(0, vanillaMax);
            Count = Math.Max(0, count);
            HerdSizeAt100 = herdSizeAt100;
            KeeperLevel = keeperLevel;
            Unlimited = unlimited;
            Strict = strict;
        }

        /// <summary>The instance's own maximum, clamped at zero.</summary>
        public int VanillaMax { get; }
        /// <summary>Living creatures of this kind, clamped at zero.</summary>
        public int Count { get; }
        /// <summary>The herd size extra room at full keeper level.</summary>
        public double HerdSizeAt100 { get; }
        /// <summary>The husbandry keeper's level, 0..100.</summary>
        public double KeeperLevel { get; }
        /// <summary>No count can reach the limit.</summary>
        public bool Unlimited { get; }
        /// <summary>Hold a due birth while the herd is full.</summary>
        public bool Strict { get; }
    }

    /// <summary>Everything the decision produced.</summary>
    public sealed class HerdVerdict
    {
        internal HerdVerdict(int bonus, int limit, int count, bool unlimited, bool strict)
        {
            Bonus = bonus;
            Limit = limit;
            Unlimited = unlimited;
            // Unlimited overrides the count, so conception and birth are never refused.
            CanConceive = unlimited || count < limit;
            // Outside strict mode a due birth always proceeds, even over the limit.
            BirthMayProceed = unlimited || !strict || count < limit;
            // Room is zero, never negative, when the herd already exceeds the limit.
            Room = unlimited ? int.MaxValue : Math.Max(0, limit - count);
        }

        /// <summary>Whole creatures of extra room.</summary>
        public int Bonus { get; }
        /// <summary>The effective maximum.</summary>
        public int Limit { get; }
        public bool Unlimited { get; }
        /// <summary>False while the herd is at or over the limit.</summary>
        public bool CanConceive { get; }
        /// <summary>False only in strict mode while the herd is full.</summary>
        public bool BirthMayProceed { get; }
        /// <summary>
        /// Mirror of BirthMayProceed, for callers that ask the opposite question.
        /// </summary>
        public bool WaitingForRoom { get { return !BirthMayProceed; } }
        /// <summary>Spare room below the limit; int.MaxValue while unlimited.</summary>
        public int Room { get; }

        /// <summary>The extra room; int.MaxValue while unlimited.</summary>
        public int ExtraMax { get { return Unlimited ? int.MaxValue : Bonus; } }
    }

    public readonly struct HerdLine
    {
        public HerdLine(string key, int room, int limit)
        {
            Key = key;
            Room = room;
            Limit = limit;
        }

        public string Key { get; }
        public int Room { get; }
        public int Limit { get; }
    }

    /// <summary>
    /// Pure decisions for the herd-size limit: the instance's own maximum plus the
    /// husbandry extra room.
    /// </summary>
    public static class HerdLimit
    {
        /// <summary>
        /// The whole decision. The summed limit is clamped one short of int.MaxValue,
        /// which stands for unlimited.
        /// </summary>
        public static HerdVerdict Evaluate(HerdInput input)
        {
            int bonus = HusbandryShare.ExtraRoom(input.HerdSizeAt100, input.KeeperLevel);
            int limit = input.Unlimited
                ? int.MaxValue : (int)Math.Min(int.MaxValue - 1, (long)input.VanillaMax + bonus);
            return new HerdVerdict(bonus, limit, input.Count, input.Unlimited, input.Strict);
        }

        /// <summary>
        /// Whether strict mode holds this pregnant, due animal's birth.
        /// </summary>
        public static bool HoldsBirth(HerdVerdict verdict, bool pregnant, bool due)
        {
            // A null verdict never holds a birth.
            return verdict != null && pregnant && due && !verdict.BirthMayProceed;
        }

        public static HerdLine Describe(HerdVerdict verdict, bool pregnant, bool due)
        {
            if (verdict == null) throw new ArgumentNullException("verdict");
            // A held birth is reported first, ahead of the unlimited and room cases.
            if (HoldsBirth(verdict, pregnant, due))
                return new HerdLine("herd_waiting", 0, verdict.Limit);
            if (verdict.Unlimited)
                return new HerdLine("herd_unlimited", 0, 0);
            return new HerdLine("herd_room", verdict.Room, verdict.Limit);
        }
    }
}
