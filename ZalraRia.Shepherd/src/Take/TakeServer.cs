using System.Collections.Generic;

namespace ZalraRia.Shepherd.Take
{
    /// <summary>Bounded seen set: capacity entries, each living for the ttl window.</summary>
    public sealed class DedupeRing
    {
        private readonly int capacity;
        private readonly double window;
        private readonly Queue<(TakeRequestId id, double at)> order =
            new Queue<(TakeRequestId, double)>();
        private readonly Dictionary<TakeRequestId, double> seen =
            new Dictionary<TakeRequestId, double>();

        public DedupeRing(int capacity = TakeProtocol.DedupeCapacity, double window = TakeProtocol.DedupeWindowSeconds)
        {
            // window uses !(x > 0) so NaN is refused along with zero and negatives.
            if (capacity <= 0) throw new System.ArgumentOutOfRangeException(nameof(capacity));
            if (!(window > 0)) throw new System.ArgumentOutOfRangeException(nameof(window));
            this.capacity = capacity;
            this.window = window;
        }

        public int Count => seen.Count;

        public bool CheckAndRemember(TakeRequestId id, double now)
        {
            Prune(now);
            // A known id is refused without being re-stamped, so its original time still governs
            // expiry.
            if (seen.ContainsKey(id)) return false;
            while (order.Count >= capacity) seen.Remove(order.Dequeue().id);
            // When full, the oldest marks were evicted just above. An id evicted early is accepted
            // again, which makes the ring a bound, not a guarantee.
            order.Enqueue((id, now));
            seen[id] = now;
            return true;
        }

        /// <summary>Drops the mark of one request, so the same id is accepted again.</summary>
        public void Forget(TakeRequestId id)
        {
            if (!seen.Remove(id)) return;
            for (int n = order.Count; n > 0; n--)
            {
                (TakeRequestId id, double at) mark = order.Dequeue();
                // The queue is rotated once through, keeping every other mark in its original
                // order. This costs time proportional to the queue length.
                if (!mark.id.Equals(id)) order.Enqueue(mark);
            }
        }

        /// <summary>
        /// A mark exactly window seconds old is dropped. With the default 60, an id seen at t=0 is
        /// accepted again at t=60.
        /// </summary>
        private void Prune(double now)
        {
            while (order.Count > 0 && now - order.Peek().at >= window) seen.Remove(order.Dequeue().id);
        }
    }

    public static class TakeVerdicts
    {
        public static bool RemovesItem(TakeVerdict verdict) => verdict == TakeVerdict.Granted;
        /// <summary>
        /// Resend sends the meal again without taking another item out of the trough.
        /// </summary>
        public static bool SendsMeal(TakeVerdict verdict) =>
            verdict == TakeVerdict.Granted || verdict == TakeVerdict.Resend;
    }

    /// <summary>What the server can observe about a trough at one instant. Granted is deliberately
    /// absent: it is the phase of the server's single grant ledger, so it can never contradict
    /// the stage the server itself sends in the reply.</summary>
    public readonly struct TroughFacts
    {
        public TroughFacts(bool exists, bool isOwner, bool enabled, bool hasItem, bool disallowed)
        {
            Exists = exists;
            IsOwner = isOwner;
            Enabled = enabled;
            HasItem = hasItem;
            Disallowed = disallowed;
        }

        public bool Exists { get; }
        public bool IsOwner { get; }
        public bool Enabled { get; }
        public bool HasItem { get; }
        public bool Disallowed { get; }
    }

    /// <summary>Authoritative verdict for a take. Pure decision over injected view state.</summary>
    public sealed class TakeServer
    {
        private readonly DedupeRing ring;
        private readonly HashSet<TakeRequestId> granted = new HashSet<TakeRequestId>();

        public TakeServer(DedupeRing ring = null) => this.ring = ring ?? new DedupeRing();

        public TakeVerdict Decide(TakeRequest request, TroughFacts facts, double now)
        {
            if (request == null) throw new System.ArgumentNullException(nameof(request));
            // Ownership is checked before the grant ledger, so only the trough's owner ever
            // answers, even for a resend.
            if (!facts.Exists) return TakeVerdict.TroughGone;
            if (!facts.IsOwner) return TakeVerdict.NotOwner;
            // A committed grant is answered as Resend before the enabled and stock checks, because
            // its item already left the trough.
            if (granted.Contains(request.Id)) return TakeVerdict.Resend;
            if (!facts.Enabled) return TakeVerdict.TroughDisabled;
            if (facts.Disallowed) return TakeVerdict.ItemDisallowed;
            if (!facts.HasItem) return TakeVerdict.ItemMissing;
            // The dedupe mark is taken last, so a request refused for a disabled trough or a
            // missing item may retry under the same id.
            if (!ring.CheckAndRemember(request.Id, now)) return TakeVerdict.Duplicate;
            return TakeVerdict.Granted;
        }

        /// <summary>Records a take whose wire send succeeded, so its reply can become a
        /// resend. Decisions and send are two steps: a send the transport refuses must not
        /// leave a grant behind that answers Resend to an item that was never delivered.</summary>
        public void Commit(TakeRequestId id) => granted.Add(id);

        /// <summary>Forgets a request entirely: its grant and its dedupe mark.</summary>
        public void Release(TakeRequestId id)
        {
            // Called when a granted take could not be sent. Clearing both the grant and the mark
            // lets the same id be decided afresh.
            granted.Remove(id);
            ring.Forget(id);
        }
    }
}
