/*
 * Defines the wire text for the take exchange: a take names a request id, an animal's network id
 * and an item, and a meal reply echoes the request id and item. Encode joins the fields with '|'
 * behind a "v1" tag and a kind word. TryDecodeTake and TryDecodeMeal split on '|' and demand the
 * exact field count, tag and kind, then read both ids through IdText.TryPair as "number:number".
 * IsItem is checked on both sides, so an item holding '|' is never encoded and never decoded.
 */
using System;
using System.Globalization;

namespace ZalraRia.Shepherd.Take
{
    /// <summary>A networked object id. User and id both zero means none.</summary>
    public readonly struct NetObjectId : IEquatable<NetObjectId>
    {
        public NetObjectId(long user, uint id)
        {
            User = user;
            Id = id;
        }

        public long User { get; }
        public uint Id { get; }
        /// <summary>
        /// A default-constructed NetObjectId is therefore none.
        /// </summary>
        public bool IsNone => User == 0 && Id == 0;

        public bool Equals(NetObjectId other) => User == other.User && Id == other.Id;
        public override bool Equals(object obj) => obj is NetObjectId id && Equals(id);
        /// <summary>
        /// Multiplies the user's hash by 397 and XORs in the id as an int; unchecked keeps the
        /// multiplication from throwing in a checked context.
        /// </summary>
        public override int GetHashCode() => unchecked(User.GetHashCode() * 397 ^ (int)Id);
        /// <summary>
        /// Invariant culture keeps the text as plain digits, for example user -5 and id 7 give
        /// "-5:7", which TryParse reads back because the first half may carry a sign.
        /// </summary>
        public override string ToString() => User.ToString(CultureInfo.InvariantCulture) + ":" +
                                             Id.ToString(CultureInfo.InvariantCulture);

        public static bool TryParse(string text, out NetObjectId value)
        {
            value = default;
            // The assignment sits inside the condition so value is replaced only after both
            // numbers parse; the trailing "is var _" always matches, so the result is just the
            // parse result.
            return IdText.TryPair(text, out long user, out uint id) && (value = new NetObjectId(user, id)).User is var _;
        }
    }

    /// <summary>
    /// Pairs an issuing peer with that issuer's sequence number, with the same equality, hash and
    /// text rules as NetObjectId, so it works as a dictionary or set key.
    /// </summary>
    public readonly struct TakeRequestId : IEquatable<TakeRequestId>
    {
        public TakeRequestId(long issuer, uint sequence)
        {
            Issuer = issuer;
            Sequence = sequence;
        }

        public long Issuer { get; }
        public uint Sequence { get; }

        public bool Equals(TakeRequestId other) => Issuer == other.Issuer && Sequence == other.Sequence;
        public override bool Equals(object obj) => obj is TakeRequestId id && Equals(id);
        public override int GetHashCode() => unchecked(Issuer.GetHashCode() * 397 ^ (int)Sequence);
        public override string ToString() => Issuer.ToString(CultureInfo.InvariantCulture) + ":" +
                                             Sequence.ToString(CultureInfo.InvariantCulture);

        public static bool TryParse(string text, out TakeRequestId value)
        {
            value = default;
            return IdText.TryPair(text, out long issuer, out uint sequence) &&
                   (value = new TakeRequestId(issuer, sequence)).Issuer is var _;
        }
    }

    public sealed class TakeRequest
    {
        public TakeRequest(TakeRequestId id, string itemName, NetObjectId animal)
        {
            Id = id;
            // Only null is rejected here; the length and '|' rules are enforced by TakeCodec when
            // encoding and decoding.
            ItemName = itemName ?? throw new ArgumentNullException(nameof(itemName));
            Animal = animal;
        }

        public TakeRequestId Id { get; }
        public string ItemName { get; }
        public NetObjectId Animal { get; }
    }

    public sealed class MealMessage
    {
        public MealMessage(TakeRequestId id, string itemName)
        {
            Id = id;
            ItemName = itemName ?? throw new ArgumentNullException(nameof(itemName));
        }

        public TakeRequestId Id { get; }
        public string ItemName { get; }
    }

    /// <summary>v1|kind|payload... No user supplied string can forge the separator.</summary>
    public static class TakeCodec
    {
        private const string TakeKind = "take";
        private const string MealKind = "meal";

        public static string Encode(TakeRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            RequireItem(request.ItemName);
            // Example: id 3:9, animal 4:2 and item Carrot encode as "v1|take|3:9|4:2|Carrot".
            return string.Join('|'.ToString(),
                "v1", TakeKind, request.Id.ToString(), request.Animal.ToString(), request.ItemName);
        }

        public static string Encode(MealMessage meal)
        {
            if (meal == null) throw new ArgumentNullException(nameof(meal));
            RequireItem(meal.ItemName);
            // Example: id 3:9 and item Carrot encode as "v1|meal|3:9|Carrot".
            return string.Join('|'.ToString(), "v1", MealKind, meal.Id.ToString(), meal.ItemName);
        }

        public static bool TryDecodeTake(string text, out TakeRequest request)
        {
            request = null;
            // A take has exactly five fields and a meal four, and an item holding '|' adds a
            // field, so it fails this count even before IsItem is reached.
            string[] parts = Split(text, TakeKind, 5);
            if (parts == null || !TakeRequestId.TryParse(parts[2], out TakeRequestId id) ||
                !NetObjectId.TryParse(parts[3], out NetObjectId animal) || !IsItem(parts[4])) return false;
            request = new TakeRequest(id, parts[4], animal);
            return true;
        }

        public static bool TryDecodeMeal(string text, out MealMessage meal)
        {
            meal = null;
            string[] parts = Split(text, MealKind, 4);
            if (parts == null || !TakeRequestId.TryParse(parts[2], out TakeRequestId id) ||
                !IsItem(parts[3])) return false;
            meal = new MealMessage(id, parts[3]);
            return true;
        }

        /// <summary>
        /// The '|' check keeps the field split unambiguous, and the length limit comes from
        /// TakeProtocol.MaxItemNameLength.
        /// </summary>
        public static bool IsItem(string item) => !string.IsNullOrEmpty(item) &&
                                                 item.Length <= TakeProtocol.MaxItemNameLength && item.IndexOf('|') < 0;
        private static void RequireItem(string item)
        {
            if (!IsItem(item)) throw new ArgumentException(
                "An item name is 1 to " + TakeProtocol.MaxItemNameLength.ToString() + " characters without '|'.", nameof(item));
        }

        private static string[] Split(string text, string kind, int count)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] parts = text.Split('|');
            // Empty fields are kept by Split, so a trailing '|' adds a field and changes the
            // count.
            return parts.Length != count || parts[0] != "v1" || parts[1] != kind ? null : parts;
        }
    }

    internal static class IdText
    {
        public static bool TryPair(string text, out long first, out uint second)
        {
            first = 0;
            second = 0;
            if (string.IsNullOrEmpty(text)) return false;
            int sep = text.IndexOf(':');
            // The colon must be present, must not be the first character and must occur only once.
            // An empty second half fails in the uint parse.
            if (sep <= 0 || sep != text.LastIndexOf(':')) return false;
            // The first number allows a leading sign but no spaces, and the second allows neither,
            // so "-5:7" parses while "5:-7" and " 5:7" fail.
            return long.TryParse(text.Substring(0, sep), NumberStyles.AllowLeadingSign,
                       CultureInfo.InvariantCulture, out first) &&
                   uint.TryParse(text.Substring(sep + 1), NumberStyles.None,
                       CultureInfo.InvariantCulture, out second);
        }
    }
}
