using System;

namespace ZalraRia.Shepherd.Take
{
    /// <summary>Where a take request is handled.</summary>
    public enum TakeRoute
    {
        None,
        Local,
        Remote,
    }

    /// <summary>The trough's answer to a take.</summary>
    public enum TakeVerdict
    {
        Granted,
        Resend,
        Duplicate,
        NotOwner,
        TroughGone,
        TroughDisabled,
        ItemMissing,
        ItemDisallowed,
    }

    /// <summary>How the trough's answer to a take landed.</summary>
    public enum MealDecision
    {
        Apply,
        Duplicate,
        NotOwner,
    }

    /// <summary>Wire constants of the take handshake.</summary>
    public static class TakeProtocol
    {
        /// <summary>
        /// Both ends must share these names, or requests and replies go unmatched.
        /// </summary>
        public const string TakeRpc = "shepherd.take";
        public const string MealRpc = "shepherd.meal";
        public const double ReplyTimeoutSeconds = 10.0;
        /// <summary>
        /// Duplicates are detected only within this window and up to this many remembered entries.
        /// </summary>
        public const double DedupeWindowSeconds = 60.0;
        public const int DedupeCapacity = 256;
        public const int MaxItemNameLength = 128;
        internal const string Version = "v1";
        /// <summary>
        /// Fields are joined by this character, so item names should not contain it.
        /// </summary>
        internal const char Separator = '|';
    }
}
