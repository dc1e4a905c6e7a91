/*
 * Carries out two breeding cheats across three peers. Issue sends a Request to the host's Apply
 * handler. Apply ties the request to the sender's own character, checks the distance to the tame,
 * and relays it as a peer command to the tame's owner. ApplyOwner changes the tame through Act,
 * and the "done" or "refused" reply travels back to the issuer. The issuer keeps a single pending
 * task with its terminal and session generation; Tick polls it and clears it. Initialize and
 * Shutdown pair up the two registrations and the console command.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Feeding;
using ZalraRia.Shepherd.Runtime.Integration;

namespace ZalraRia.Shepherd.Runtime.Breeding;

/// <summary>
/// The console commands "shepherd breed" (the tame in front of the player becomes pregnant and
/// due) and "shepherd stars N" (it gets N stars), allowed by the Breeding Commands cheat. The
/// request goes to the host, which checks the player and relays it to the tame's owner, the only
/// peer that may write it; the reply is printed when it arrives.
/// </summary>
public static class BreedingCommands
{
    const string Command = "shepherd";
    /// <summary>
    /// Operation is the host-side request that Issue invokes. OwnerCommand is the peer command that
    /// Apply relays to the tame's owner.
    /// </summary>
    const string Operation = "cyribex.shepherd.breeding_command";
    const string OwnerCommand = "cyribex.shepherd.breeding_command_owner";
    /// <summary>How far in front of the player the targeted tame may stand.</summary>
    const float Reach = 5f;

    /// <summary>
    /// Registration handles returned in Initialize; Shutdown disposes them.
    /// </summary>
    static IDisposable operation;
    static IDisposable owner;
    static Terminal.ConsoleCommand console;
    /// <summary>
    /// pending, pendingTerminal and pendingSession form the single in-flight slot: Issue fills it,
    /// Tick prints and empties it, Shutdown drops it.
    /// </summary>
    static Task<OperationResult<string>> pending;
    static Terminal pendingTerminal;
    static long pendingSession;

    /// <summary>
    /// Issue, Apply and ApplyOwner each check this, so the issuer, the host and the owner must all
    /// allow the command.
    /// </summary>
    static bool Allowed => Plugin.Ready && CyribexAuthority.ProductActive("com.cyribex.shepherd", out _)
        && ShepherdSettings.Enabled.Value && ShepherdSettings.BreedingCommands.Value;

    public static void Initialize(ProductRegistration registration)
    {
        // Shutdown first so a repeated Initialize never leaves a second registration live.
        Shutdown();
        operation = Cyribex.Crucible.Plugin.Services.Operations.Register<Request, string>(
            registration, new OperationDescriptor(Operation, new Version(1, 0)), new Codec(), Apply);
        owner = Cyribex.Crucible.Plugin.Services.PeerCommands.Register<Request, string>(
            registration, new OperationDescriptor(OwnerCommand, new Version(1, 0)), new Codec(), ApplyOwner);
        console = new Terminal.ConsoleCommand(Command,
            "shepherd breed | shepherd stars <n>: breeding cheats for the tame in front of you", Run);
    }

    /// <summary>
    /// Only the immediate localization key is printed here, such as "command_sent". The final
    /// outcome is printed later by Tick.
    /// </summary>
    static void Run(Terminal.ConsoleEventArgs args)
    {
        string key = NativeBreeding.Run("breeding command", Issue, args, "command_unknown");
        args.Context?.AddString(ShepherdLocalization.Text(key));
    }

    static string Issue(Terminal.ConsoleEventArgs args)
    {
        if (!Allowed) return "command_off";
        // Skip(1) drops the command word, so the parser sees only the verb and its number.
        var line = BreedingCommandLine.Parse(args.Args.Skip(1).ToArray(), HusbandryBreedingSettings.MaxOffspringLevel.Value);
        if (line.Verb == BreedingVerb.Help) return "command_help";
        // Only one command may be in flight.
        if (pending != null) return "command_busy";
        Player player = Player.m_localPlayer;
        Tameable target = player != null && !player.IsDead() ? Aimed(player) : null;
        if (target == null) return "command_target";
        // Character, Actor and Peer stay default here. The host fills them in Apply and ignores
        // anything the client would send.
        var request = new Request { Target = target.m_nview.GetZDO().m_uid, Verb = line.Verb, Level = line.Level };
        // Tick compares this generation against the current one and prints nothing for a reply
        // that arrives in a later session.
        pendingSession = Cyribex.Crucible.Plugin.Session.Generation;
        pendingTerminal = args.Context;
        pending = Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<Request, string>(
            Operation, request, CancellationToken.None);
        return "command_sent";
    }

    /// <summary>The nearest living tame within reach in front of the player (a 60 degree cone).</summary>
    static Tameable Aimed(Player player)
    {
        Vector3 origin = player.transform.position;
        Vector3 forward = player.transform.forward;
        Tameable best = null;
        // Distances are compared squared: Reach 5 gives 25, so a tame 3 m away (9) qualifies.
        float bestDistance = Reach * Reach;
        foreach (Character character in Character.GetAllCharacters())
        {
            Tameable tameable = Herd.TameableOf(character);
            if (tameable == null || character.IsDead() || !tameable.IsTamed() || tameable.m_nview == null
                || !tameable.m_nview.IsValid())
                continue;
            Vector3 offset = character.transform.position - origin;
            float distance = offset.sqrMagnitude;
            // A dot product of at least 0.5 keeps tames within 60 degrees of the facing direction.
            // A tame at 45 degrees has a dot of about 0.71 and passes. A later tame at exactly the
            // same distance replaces an earlier one.
            if (distance > bestDistance || Vector3.Dot(forward, offset.normalized) < 0.5f) continue;
            best = tameable;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>
    /// Runs on the host. Any failed check returns "refused" before a relay is sent.
    /// </summary>
    static OperationExecution<string> Apply(AuthorityContext context, Request request)
    {
        // Refusals are successes so the caller prints a refusal, not a retry.
        if (!Allowed || ZNet.instance == null || !ZNet.instance.IsServer()
            || context.Session.Generation != Cyribex.Crucible.Plugin.Session.Generation)
            return OperationExecution<string>.Success("refused");
        // The issuing character is the host's own or the one bound to the sender's connection.
        long peer;
        ZDO character;
        if (context.IsLocal)
        {
            Player player = Player.m_localPlayer;
            peer = ZNet.GetUID();
            character = player != null && !player.IsDead() && player.m_nview != null && player.m_nview.IsValid()
                ? player.m_nview.GetZDO() : null;
        }
        else
        {
            // A remote sender's id is its peer UID. The character comes from the character ID
            // bound to that peer's ready connection.
            if (!long.TryParse(context.SenderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out peer))
                return OperationExecution<string>.Success("refused");
            ZNetPeer connection = ZNet.instance.GetPeer(peer);
            character = connection == null || !connection.IsReady() || connection.m_characterID.IsNone()
                ? null : ZDOMan.instance?.GetZDO(connection.m_characterID);
        }
        // The character must be alive, owned by the sending peer and carry a player ID, so a peer
        // can act only through its own character.
        if (character == null || character.GetBool(ZDOVars.s_dead) || character.GetOwner() != peer
            || character.GetLong(ZDOVars.s_playerID) == 0L)
            return OperationExecution<string>.Success("refused");
        // The host's findings overwrite the request before it is relayed.
        request.Character = character.m_uid;
        request.Actor = character.GetLong(ZDOVars.s_playerID);
        request.Peer = peer;
        // The target is looked up on the host's replicated objects. Its position and owner come
        // from that record.
        ZDO target = ZDOMan.instance?.GetZDO(request.Target);
        // The reach is checked on the replicated positions, with a metre of slack for movement.
        if (target == null || target.m_uid != request.Target
            || Vector3.Distance(character.GetPosition(), target.GetPosition()) > Reach + 1f)
            return OperationExecution<string>.Success("refused");
        context.MarkDecisionMade();
        // The owner is addressed by its peer UID as an invariant-culture string. The relay keeps
        // the caller's request ID.
        return ContainerFeedMark.Poll(Cyribex.Crucible.Plugin.PeerCommandClient.SendAsync<Request, string>(
            target.GetOwner().ToString(CultureInfo.InvariantCulture), OwnerCommand,
            context.Identity.RequestId, request, CancellationToken.None));
    }

    /// <summary>
    /// Runs on the owner. A sender from the wrong session, or an unverified remote one, gets a
    /// rejection rather than a "refused" reply.
    /// </summary>
    static OperationExecution<string> ApplyOwner(PeerCommandContext context, Request request)
    {
        // Remote senders must come over a verified server connection: only the host relays.
        if ((!context.IsLocal && !context.ServerConnectionVerified)
            || context.Session.Generation != Cyribex.Crucible.Plugin.Session.Generation)
            return OperationExecution<string>.Rejected("AuthorityUnavailable");
        // FindInstance finds only a tame loaded on this peer. An unloaded tame therefore comes
        // back "refused".
        GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(request.Target) : null;
        Tameable tameable = instance != null ? instance.GetComponent<Tameable>() : null;
        if (!Allowed || tameable == null || !tameable.IsTamed() || tameable.m_nview == null
            || !tameable.m_nview.IsValid() || !tameable.m_nview.IsOwner()
            || tameable.m_nview.GetZDO().m_uid != request.Target)
            return OperationExecution<string>.Success("refused");
        context.MarkDecisionMade();
        return OperationExecution<string>.Success(Act(tameable, request) ? "done" : "refused");
    }

    /// <summary>
    /// Returns false when the tame lacks the component the verb needs: a character for stars,
    /// Procreation for breed.
    /// </summary>
    static bool Act(Tameable tameable, Request request)
    {
        if (request.Verb == BreedingVerb.Stars)
        {
            if (tameable.m_character == null) return false;
            // The level was limited to 1 through 10 when the request was decoded.
            tameable.m_character.SetLevel(request.Level);
            return true;
        }
        Procreation procreation = tameable.GetComponent<Procreation>();
        if (procreation == null) return false;
        if (!procreation.IsPregnant()) procreation.MakePregnant();
        // A start one pregnancy (and a second) ago makes the birth due on the next breeding check.
        tameable.m_nview.GetZDO().Set(ZDOVars.s_pregnant, Herd.TicksIn(-(procreation.m_pregnancyDuration + 1d)));
        return true;
    }

    /// <summary>
    /// Polled repeatedly. It returns at once until the task completes, so it never blocks.
    /// </summary>
    public static void Tick()
    {
        if (pending == null || !pending.IsCompleted) return;
        // The reply is printed only within the same session; the slot is cleared either way.
        if (pendingTerminal != null && pendingSession == Cyribex.Crucible.Plugin.Session.Generation)
        {
            var key = "command_unknown";
            // A faulted or cancelled task, or an unhandled result state, prints "command_unknown".
            if (pending.Status == TaskStatus.RanToCompletion)
            {
                OperationResult<string> result = pending.Result;
                if (result.State == OperationState.Completed)
                    key = result.Reply == "done" ? "command_done" : "command_refused";
                else if (result.State == OperationState.Rejected || result.State == OperationState.Unavailable)
                    key = "command_refused";
            }
            pendingTerminal.AddString(ShepherdLocalization.Text(key));
        }
        pending = null;
        pendingTerminal = null;
    }

    public static void Shutdown()
    {
        // Removes the command only while it is still this registration.
        if (console != null && Terminal.commands.TryGetValue(console.Command, out var current) && current == console)
            Terminal.commands.Remove(console.Command);
        // Clearing pending discards any reply still in flight; Tick will find nothing to print.
        console = null;
        operation?.Dispose();
        owner?.Dispose();
        operation = null;
        owner = null;
        pending = null;
        pendingTerminal = null;
    }

    /// <summary>
    /// Target, Verb and Level come from the issuer. Character, Actor and Peer are set by the host.
    /// </summary>
    sealed class Request
    {
        internal ZDOID Target;
        internal BreedingVerb Verb;
        internal int Level;
        internal ZDOID Character;
        internal long Actor;
        internal long Peer;
    }

    /// <summary>
    /// A fixed binary layout in BinaryWriter's little-endian order. Each ZDOID is written as an
    /// 8-byte UserID and a 4-byte ID.
    /// </summary>
    sealed class Codec : IOperationCodec<Request, string>
    {
        public byte[] EncodeRequest(Request value)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(value.Target.UserID);
            writer.Write(value.Target.ID);
            // The verb travels as a single byte, so its numeric values must stay below 256.
            writer.Write((byte)value.Verb);
            writer.Write(value.Level);
            writer.Write(value.Character.UserID);
            writer.Write(value.Character.ID);
            writer.Write(value.Actor);
            writer.Write(value.Peer);
            return stream.ToArray();
        }

        /// <summary>
        /// Throws on a wrong length or an invalid verb or level, so a malformed request never
        /// reaches Apply or ApplyOwner.
        /// </summary>
        public Request DecodeRequest(byte[] bytes)
        {
            // Target(12) + Verb(1) + Level(4) + Character(12) + Actor(8) + Peer(8) = 45.
            if (bytes == null || bytes.Length != 45) throw new InvalidDataException("Malformed breeding command");
            using var stream = new MemoryStream(bytes);
            using var reader = new BinaryReader(stream);
            var request = new Request
            {
                Target = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()),
                Verb = (BreedingVerb)reader.ReadByte(),
                Level = reader.ReadInt32(),
                Character = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()),
                Actor = reader.ReadInt64(),
                Peer = reader.ReadInt64()
            };
            // Only the two acting verbs travel, and stars only within the game's levels.
            if (request.Target == ZDOID.None
                || (request.Verb != BreedingVerb.Breed && request.Verb != BreedingVerb.Stars)
                || (request.Verb == BreedingVerb.Stars && (request.Level < 1 || request.Level > 10)))
                throw new InvalidDataException("Invalid breeding command");
            return request;
        }

        public byte[] EncodeReply(string value)
        {
            // Only the two known replies are encoded.
            if (value != "done" && value != "refused") throw new InvalidDataException("Invalid breeding command reply");
            return System.Text.Encoding.ASCII.GetBytes(value);
        }

        public string DecodeReply(byte[] bytes)
        {
            // Seven bytes is the length of "refused", the longer of the two replies.
            if (bytes == null || bytes.Length > 7) throw new InvalidDataException("Malformed breeding command reply");
            var reply = System.Text.Encoding.ASCII.GetString(bytes);
            // Called only to validate: it throws unless the decoded text is "done" or "refused".
            EncodeReply(reply);
            return reply;
        }
    }
}
