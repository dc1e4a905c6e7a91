/*
 * Lets the local player toggle a container's feeding mark with a Shift use, or the alternate use
 * on a gamepad, and shows the mark in the container's hover text. The Use patch sends a request to
 * the server operation Apply. Apply binds the request to the sender's character, checks it with
 * Resolve, and forwards it as a peer command to the peer that owns the container's ZDO. ApplyOwner
 * checks it again on that peer and writes the flag. Replies come back through Poll and the static
 * pending fields, which Tick turns into a center message; Initialize must run first, and Shutdown
 * undoes its registrations and patches.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Integration;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding
{
    internal static class ContainerFeedMark
    {
        const string Operation = "cyribex.shepherd.feed_mark";
        const string OwnerCommand = "cyribex.shepherd.feed_mark_owner";

        static Harmony harmony;
        static IDisposable operation;
        static IDisposable owner;
        /// <summary>
        /// pending, pendingActor and pendingSession hold this client's one in-flight request; Use
        /// fills them and refuses a second mark while pending is non-null, and Tick clears them
        /// once the task completes.
        /// </summary>
        static Task<OperationResult<string>> pending;
        static Player pendingActor;
        static long pendingSession;

        /// <summary>
        /// The mark works only while native feeding runs, the container-feeding setting is on, and
        /// no other source has claimed container feeding.
        /// </summary>
        static bool Active => NativeFeeding.FeedingActive
            && ShepherdSettings.ContainerFeeding.Value
            && !ShepherdSources.ContainersOwnedElsewhere;

        static bool DenyMode => ShepherdSettings.Selection.Value == ContainerSelection.AllExceptDenied;
        /// <summary>
        /// In deny mode the mark is offered whenever Active holds; in the opt-in mode it is offered
        /// only when no provider of the container feed source capability is registered.
        /// </summary>
        static bool Available => Active && (DenyMode
            || Cyribex.Crucible.Plugin.Services.Capabilities.Providers("cyribex.containers.feed_source").Count == 0);

        internal static void Initialize(Cyribex.Crucible.ProductRegistration registration)
        {
            // Disposes any earlier registrations and patches first, so calling Initialize again
            // does not register the operation or patch the game twice.
            Shutdown();
            operation = Cyribex.Crucible.Plugin.Services.Operations.Register<Request, string>(
                registration, new OperationDescriptor(Operation, new Version(1, 0)),
                new Codec(), Apply);
            owner = Cyribex.Crucible.Plugin.Services.PeerCommands.Register<Request, string>(
                registration, new OperationDescriptor(OwnerCommand, new Version(1, 0)),
                new Codec(), ApplyOwner);
            // Without UI the operation and owner command stay registered, so this instance can
            // still serve marks, but no input or hover patches are installed.
            if (!Plugin.AllowsUi) return;
            harmony = new Harmony("com.cyribex.shepherd.feed_mark");
            harmony.CreateClassProcessor(typeof(Use)).Patch();
            harmony.CreateClassProcessor(typeof(Hover)).Patch();
        }

        /// <summary>True for a usable, ordinary, player-placed container the character may mark;
        /// real vanilla troughs and tombstones are excluded.</summary>
        static bool Eligible(Container container, long actor)
        {
            return FeedSources.IsUsable(container)
                && !TroughPieces.IsTrough(container)
                && container.m_privacy != Container.PrivacySetting.Private
                && container.GetComponentInParent<TombStone>() == null
                && container.GetComponentInParent<Piece>() is { } piece
                && piece.IsPlacedByPlayer()
                && container.CheckAccess(actor)
                && WardAccess(actor, container.transform.position);
        }

        static OperationExecution<string> Apply(AuthorityContext context, Request request)
        {
            // A refusal is returned as a successful "refused" reply rather than an error, so the
            // client shows the refused message; a different session generation means the request
            // belongs to an earlier session.
            if (!Available || ZNet.instance == null || !ZNet.instance.IsServer()
                || context.Session.Generation != Cyribex.Crucible.Plugin.Session.Generation)
                return OperationExecution<string>.Success("refused");
            // Hosts issue through their own character; a client's character is the one bound to
            // its connection, and only that character's ZDO owner may mark.
            Player player;
            long peer;
            ZDO characterZdo;
            if (context.IsLocal)
            {
                player = Player.m_localPlayer;
                peer = ZNet.GetUID();
                characterZdo = player != null && !player.IsDead() && player.m_nview != null
                    && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
            }
            else
            {
                // A remote sender id must parse as the peer's numeric uid; any other text is
                // refused.
                if (!long.TryParse(context.SenderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out peer))
                    return OperationExecution<string>.Success("refused");
                ZNetPeer connection = ZNet.instance.GetPeer(peer);
                if (connection == null || !connection.IsReady() || connection.m_rpc == null
                    || !connection.m_rpc.IsConnected())
                    return OperationExecution<string>.Success("refused");
                characterZdo = connection.m_characterID.IsNone()
                    ? null : ZDOMan.instance?.GetZDO(connection.m_characterID);
            }
            // The bound character must be alive, carry a player id and be owned by the sending
            // peer, so one peer cannot act through another peer's character.
            if (characterZdo == null || characterZdo.GetBool(ZDOVars.s_dead)
                || characterZdo.GetLong(ZDOVars.s_playerID) == 0L
                || characterZdo.GetOwner() != peer)
                return OperationExecution<string>.Success("refused");
            // Character, Actor and Peer are overwritten from the server's own view, so any values
            // the client put in those fields are discarded.
            request.Character = characterZdo.m_uid;
            request.Actor = characterZdo.GetLong(ZDOVars.s_playerID);
            request.Peer = peer;
            if (!Resolve(request, false, out ZDO target, out _))
                return OperationExecution<string>.Success("refused");
            // Only the target's owner writes the container's ZDO, so the change is sent to that
            // peer under the same request id, and the reply is polled rather than awaited.
            context.MarkDecisionMade();
            return Poll(Cyribex.Crucible.Plugin.PeerCommandClient.SendAsync<Request, string>(
                target.GetOwner().ToString(CultureInfo.InvariantCulture), OwnerCommand,
                context.Identity.RequestId, request, CancellationToken.None));
        }

        /// <summary>
        /// Returns itself as a pending execution until the task finishes; a fault, a cancellation
        /// or any state other than Completed becomes RecoveryRequired, and a completed reply passes
        /// through unchanged.
        /// </summary>
        internal static OperationExecution<string> Poll(Task<OperationResult<string>> task)
        {
            if (!task.IsCompleted) return OperationExecution<string>.Pending(() => Poll(task));
            return task.Status == TaskStatus.RanToCompletion
                && task.Result.State == OperationState.Completed
                    ? OperationExecution<string>.Success(task.Result.Reply)
                    : OperationExecution<string>.RecoveryRequired();
        }

        static OperationExecution<string> ApplyOwner(PeerCommandContext context, Request request)
        {
            // A remote command is accepted only over a verified server connection and only within
            // the current session.
            if ((!context.IsLocal && !context.ServerConnectionVerified)
                || context.Session.Generation != Cyribex.Crucible.Plugin.Session.Generation)
                return OperationExecution<string>.Rejected("AuthorityUnavailable");
            // Resolve runs again with mustOwn set, because the live component and its ownership
            // can only be checked on the peer that has the container loaded.
            if (!Resolve(request, true, out _, out Container container))
                return OperationExecution<string>.Success("refused");
            context.MarkDecisionMade();
            // Deny mode writes the deny flag and the opt-in mode writes the feed flag;
            // request.Value is the new value of that flag.
            container.m_nview.GetZDO().Set(request.Deny ? "shepherd.feed_deny" : "shepherd.feed", request.Value);
            // The reply says whether the container now feeds. Opt-in with Value true gives "on";
            // deny mode with Value true gives "off"; deny mode with Value false gives "on".
            return OperationExecution<string>.Success(request.Deny != request.Value ? "on" : "off");
        }

        static bool Resolve(Request request, bool mustOwn, out ZDO targetZdo, out Container container)
        {
            targetZdo = null;
            container = null;
            // A request built under the other selection mode is refused, so no flag is written for
            // a mode the host is not using.
            if (!Available || request.Deny != DenyMode || request.Actor == 0L
                || request.Peer == 0L || request.Target == ZDOID.None)
                return false;
            targetZdo = ZDOMan.instance?.GetZDO(request.Target);
            if (targetZdo == null || targetZdo.m_uid != request.Target) return false;
            Vector3 targetPoint;
            if (mustOwn)
            {
                // On the owner the container must be instantiated, still eligible for this actor,
                // backed by the same ZDO and owned here.
                container = ZNetScene.instance?.FindInstance(request.Target)?.GetComponent<Container>();
                if (container == null || !Eligible(container, request.Actor)
                    || container.m_nview.GetZDO().m_uid != request.Target
                    || !container.m_nview.IsOwner())
                    return false;
                targetPoint = container.transform.position;
            }
            else
            {
                // A remote target may not be loaded here; its replicated prefab and position stand in.
                GameObject targetPrefab = ZNetScene.instance?.GetPrefab(targetZdo.GetPrefab());
                // Only a prefab that carries a Container counts as a target.
                if (targetPrefab == null || targetPrefab.GetComponent<Container>() == null) return false;
                targetPoint = targetZdo.GetPosition();
            }
            ZDO characterZdo = ZDOMan.instance?.GetZDO(request.Character);
            GameObject characterPrefab = characterZdo != null
                ? ZNetScene.instance?.GetPrefab(characterZdo.GetPrefab())
                : null;
            // The character is checked again from its replicated ZDO: same owning peer, same
            // player id, alive, and a prefab with a Player component.
            if (characterZdo == null || characterZdo.GetOwner() != request.Peer
                || characterZdo.GetLong(ZDOVars.s_playerID) != request.Actor
                || characterZdo.GetBool(ZDOVars.s_dead)
                || characterPrefab == null || characterPrefab.GetComponent<Player>() == null)
                return false;
            // Resolve the character's own position by its id from every authority's view, so the
            // check holds whether it issued the mark or relayed a peer's: the peer's own bound
            // character, or this host's own, both as replicated here.
            Vector3 actorPoint = characterZdo.GetPosition();
            // Both points must be finite and at most 5 units apart, so a character 4.9 units away
            // passes and one at 5.1 is refused.
            return Finite(actorPoint) && Finite(targetPoint)
                && Vector3.Distance(actorPoint, targetPoint) <= 5f;
        }

        static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z)
                && !float.IsInfinity(point.x) && !float.IsInfinity(point.y)
                && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Returns true when no enabled ward covers the point; when wards do cover it, the actor
        /// must be the creator of, or permitted on, at least one of them.
        /// </summary>
        static bool WardAccess(long actor, Vector3 point)
        {
            var coveredByWard = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
                coveredByWard = true;
                // One granting ward is enough, even if another ward covering the point does not
                // permit the actor.
                if (area.m_piece.GetCreator() == actor || area.IsPermitted(actor)) return true;
            }
            return !coveredByWard;
        }
        /// <summary>
        /// Does nothing until the pending task completes, then shows at most one message and clears
        /// the pending state.
        /// </summary>
        internal static void Tick()
        {
            if (pending == null || !pending.IsCompleted) return;
            // The message is dropped if the local player changed or a new session began after the
            // request was sent, but the pending state is still cleared.
            if (pendingActor != null && pendingActor == Player.m_localPlayer
                && pendingSession == Cyribex.Crucible.Plugin.Session.Generation)
            {
                // Stays as the key when the task faulted or was cancelled, or ended in a state
                // other than Completed, Rejected or Unavailable.
                var key = "feed_mark_unknown";
                if (pending.Status == TaskStatus.RanToCompletion)
                {
                    OperationResult<string> result = pending.Result;
                    // A completed reply other than "on" or "off", such as "refused", shows the
                    // refused message.
                    if (result.State == OperationState.Completed)
                        key = result.Reply == "on" ? "feed_mark_on"
                            : result.Reply == "off" ? "feed_mark_off" : "feed_mark_refused";
                    else if (result.State == OperationState.Rejected
                        || result.State == OperationState.Unavailable)
                        key = "feed_mark_refused";
                }
                pendingActor.Message(MessageHud.MessageType.Center, ShepherdLocalization.Text(key));
            }
            pending = null;
            pendingActor = null;
        }
        /// <summary>
        /// Each step tolerates null fields, so calling Shutdown before Initialize or twice has no
        /// further effect; a request still in flight is dropped without a message.
        /// </summary>
        internal static void Shutdown()
        {
            harmony?.UnpatchSelf();
            harmony = null;
            operation?.Dispose();
            owner?.Dispose();
            owner = null;
            operation = null;
            pending = null;
            pendingActor = null;
        }

        /// <summary>
        /// Target, Deny and Value come from the client; the server fills Character, Actor and Peer
        /// before it sends the owner command.
        /// </summary>
        sealed class Request { internal ZDOID Target; internal ZDOID Character; internal long Actor; internal long Peer; internal bool Deny; internal bool Value; }

        sealed class Codec : IOperationCodec<Request, string>
        {
            /// <summary>
            /// The field order must match DecodeRequest exactly: target, the two flags, character,
            /// actor, peer.
            /// </summary>
            public byte[] EncodeRequest(Request value)
            {
                using var stream = new MemoryStream();
                using var writer = new BinaryWriter(stream);
                writer.Write(value.Target.UserID);
                writer.Write(value.Target.ID);
                writer.Write(value.Deny);
                writer.Write(value.Value);
                writer.Write(value.Character.UserID);
                writer.Write(value.Character.ID);
                writer.Write(value.Actor);
                writer.Write(value.Peer);
                return stream.ToArray();
            }

            /// <summary>
            /// Besides a wrong length, a request is rejected before reading when the flag bytes at
            /// offsets 12 or 13 are not 0 or 1.
            /// </summary>
            public Request DecodeRequest(byte[] bytes)
            {
                // UserID(8) + ID(4) + Deny(1) + Value(1) + Character(12) + Actor(8) + Peer(8) = 42.
                if (bytes == null || bytes.Length != 42 || bytes[12] > 1 || bytes[13] > 1)
                    throw new InvalidDataException("Malformed feed mark request");
                using var stream = new MemoryStream(bytes);
                using var reader = new BinaryReader(stream);
                var request = new Request
                {
                    Target = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()),
                    Deny = reader.ReadBoolean(),
                    Value = reader.ReadBoolean(),
                    Character = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()),
                    Actor = reader.ReadInt64(),
                    Peer = reader.ReadInt64()
                };
                // A decoded request without a target is rejected here, just as Resolve refuses
                // one.
                if (request.Target == ZDOID.None) throw new InvalidDataException("Missing feed mark target");
                return request;
            }

            public byte[] EncodeReply(string value)
            {
                // Only the three known replies can be encoded.
                if (value != "on" && value != "off" && value != "refused")
                    throw new InvalidDataException("Invalid feed mark reply");
                return System.Text.Encoding.ASCII.GetBytes(value);
            }

            public string DecodeReply(byte[] bytes)
            {
                // Seven bytes is the length of the longest allowed reply, "refused"; EncodeReply
                // is then called only to check that the text is one of the three replies, and it
                // throws if not.
                if (bytes == null || bytes.Length > 7) throw new InvalidDataException("Malformed feed mark reply");
                var reply = System.Text.Encoding.ASCII.GetString(bytes);
                EncodeReply(reply);
                return reply;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        static class Use
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Returning true lets the game's normal Interact run. The mark takes over only for
                // a non-hold use by the local player during gameplay input, with Shift held or the
                // gamepad alternate action.
                if (hold || character != Player.m_localPlayer || !Available
                    || !CyribexInput.Allows(InputContext.Gameplay)
                    || (!CyribexInput.ShiftHeld && !(CyribexInput.GamepadActive && alt)))
                    return true;
                var player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !Eligible(__instance, player.GetPlayerID())) return true;
                // From here on the original Interact is skipped and reported as handled, even when
                // another mark is still pending.
                __result = true;
                if (pending != null)
                {
                    player.Message(MessageHud.MessageType.Center, ShepherdLocalization.Text("feed_mark_busy"));
                    return false;
                }
                var deny = DenyMode;
                // Value inverts the flag as this client sees it, so each use toggles it; a
                // container whose feed flag is unset sends Value true.
                var request = new Request
                {
                    Target = __instance.m_nview.GetZDO().m_uid,
                    Deny = deny,
                    Value = !__instance.m_nview.GetZDO().GetBool(deny
                        ? "shepherd.feed_deny" : "shepherd.feed")
                };
                // The session and player are captured so that Tick can discard the reply if either
                // changes before it arrives.
                pendingSession = Cyribex.Crucible.Plugin.Session.Generation;
                pendingActor = player;
                pending = Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<Request, string>(
                    Operation, request, CancellationToken.None);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        static class Hover
        {
            [HarmonyPostfix]
            static void Postfix(Container __instance, ref string __result)
            {
                // Hover text is extended only for containers the local player could mark.
                var player = Player.m_localPlayer;
                if (!Available || player == null
                    || !Eligible(__instance, player.GetPlayerID())) return;
                // In deny mode an unset deny flag reads as on, which matches the reply in
                // ApplyOwner.
                var mark = DenyMode
                    ? !__instance.m_nview.GetZDO().GetBool("shepherd.feed_deny")
                    : __instance.m_nview.GetZDO().GetBool("shepherd.feed");
                var key = "Shift";
                // The hint names Shift, or on a gamepad the key bound to the alternate action for
                // the active control scheme.
                if (CyribexInput.GamepadActive && Localization.instance != null)
                    key = Localization.instance.GetBoundKeyString(
                        ZInput.IsNonClassicFunctionality() ? "JoyAltKeys" : "JoyAltPlace", false);
                var line = ShepherdLocalization.Format("feed_mark_hint",
                    ShepherdLocalization.Text(mark ? "feed_mark_on" : "feed_mark_off"), key);
                // The formatted line goes through the game's localization when it is available;
                // otherwise it is appended unchanged.
                __result += "\n" + (Localization.instance != null
                    ? Localization.instance.Localize(line) : line);
            }
        }
    }
}
