using System;
using System.Collections.Generic;

namespace ZalraRia.Shepherd.Take
{
    /// <summary>Client side request bookkeeping, with no Unity types. One pending take per
    /// animal. The sequence belongs to this session and an exhausted sequence fails closed.</summary>
    public sealed class TakeRequester
    {
        private readonly long issuer;
        private readonly double timeout;
        /// <summary>
        /// The last sequence handed out. It is pre-incremented, so the first request of a session
        /// gets sequence 1.
        /// </summary>
        private uint sequence;
        private readonly Dictionary<NetObjectId, (TakeRequest request, double since)> pending =
            new Dictionary<NetObjectId, (TakeRequest, double)>();
        /// <summary>
        /// Every meal id accepted by OnMeal, so a repeated delivery is reported as Duplicate rather
        /// than fed twice.
        /// </summary>
        private readonly HashSet<TakeRequestId> applied = new HashSet<TakeRequestId>();

        public TakeRequester(long issuer, double timeout = TakeProtocol.ReplyTimeoutSeconds)
        {
            // Written as !(timeout > 0) so that NaN is rejected along with zero and negatives.
            if (!(timeout > 0)) throw new ArgumentOutOfRangeException(nameof(timeout));
            this.issuer = issuer;
            this.timeout = timeout;
        }

        public int PendingCount => pending.Count;
        public bool HasPending(NetObjectId animal) => pending.ContainsKey(animal);

        /// <summary>True while a live request holds the animal, blocking re-derivation.</summary>
        public bool IsBlocking(NetObjectId animal, double now) =>
            pending.TryGetValue(animal, out (TakeRequest request, double since) entry) && now - entry.since < timeout;

        public TakeRequest TryBegin(NetObjectId animal, string itemName, double now)
        {
            if (!TakeCodec.IsItem(itemName)) throw new ArgumentException("Invalid item name.", nameof(itemName));
            if (pending.TryGetValue(animal, out (TakeRequest request, double since) entry))
            {
                // A live request still holds the animal, so the caller gets null and must not send
                // again.
                if (now - entry.since < timeout) return null;
                // After the timeout the same request is reused with a fresh start time. The server
                // then sees a known id and can answer Resend instead of granting a second item.
                pending[animal] = (entry.request, now);
                return entry.request;
            }

            // Sequence is checked before it is incremented, so uint.MaxValue itself is never
            // issued and the counter never wraps to reuse an id.
            if (sequence == uint.MaxValue) throw new InvalidOperationException("Request sequence exhausted for this session.");
            TakeRequest request = new TakeRequest(new TakeRequestId(issuer, ++sequence), itemName, animal);
            pending[animal] = (request, now);
            return request;
        }

        /// <summary>Nothing expires here: once the timeout passes, TryBegin hands out the same
        /// pending request again instead of minting a new id.</summary>
        public IReadOnlyList<TakeRequest> Expire(double now) => Array.Empty<TakeRequest>();

        /// <summary>The tame died or left the herd. Its take will never be answered, and a new
        /// tame may legitimately claim the id's slot.</summary>
        public void Forget(NetObjectId animal) => pending.Remove(animal);

        public MealDecision OnMeal(MealMessage meal, NetObjectId animal, bool ownedHere, double now)
        {
            if (meal == null) throw new ArgumentNullException(nameof(meal));
            // Returning before applied.Add means a meal for a tame owned elsewhere does not use up
            // its id.
            if (!ownedHere) return MealDecision.NotOwner;
            if (!applied.Add(meal.Id)) return MealDecision.Duplicate;
            // The pending entry is cleared only when the meal answers that animal's current
            // request. A meal for an older id still applies but leaves the newer request pending.
            if (pending.TryGetValue(animal, out (TakeRequest request, double since) entry) &&
                entry.request.Id.Equals(meal.Id)) pending.Remove(animal);
            return MealDecision.Apply;
        }
    }
}
