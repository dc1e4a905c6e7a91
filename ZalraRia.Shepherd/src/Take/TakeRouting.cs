namespace ZalraRia.Shepherd.Take
{
    /// <summary>Routing that never creates object ownership. The server applies a take because
    /// it owns the trough; the client applies a meal because it owns the tame.</summary>
    public static class TakeRouting
    {
        public const bool ClaimsOwnership = false;

        /// <summary>
        /// The take is handled wherever the trough's owner is.
        /// </summary>
        public static TakeRoute ForTake(bool troughValid, long troughOwner, long localPeer) =>
            Route(troughValid, troughOwner, localPeer);

        /// <summary>
        /// The meal is handled wherever the tame's owner is.
        /// </summary>
        public static TakeRoute ForMeal(bool animalValid, long animalOwner, long localPeer) =>
            Route(animalValid, animalOwner, localPeer);

        private static TakeRoute Route(bool valid, long owner, long local)
        {
            // Owner 0 counts as no owner, so the message is dropped rather than routed.
            if (!valid || owner == 0) return TakeRoute.None;
            return owner == local ? TakeRoute.Local : TakeRoute.Remote;
        }
    }
}
