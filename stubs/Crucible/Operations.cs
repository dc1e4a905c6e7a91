// Stand-in for the Crucible framework: operations and peer commands, dispatched in-process through their codecs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string id, Version version)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("An operation needs an id.", nameof(id));
            Id = id; Version = version;
        }

        public string Id { get; }
        public Version Version { get; }
    }

    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply reply);
        TReply DecodeReply(byte[] bytes);
    }

    public enum ExecutionState { Success, Pending, Rejected, RecoveryRequired }

    /// <summary>What a handler returns: a reply, a refusal, or a poll the framework repeats each frame.</summary>
    public sealed class OperationExecution<T>
    {
        private OperationExecution(ExecutionState state, T reply, string code, Func<OperationExecution<T>> poll)
        { State = state; Reply = reply; Code = code; Poll = poll; }

        public ExecutionState State { get; }
        public T Reply { get; }
        public string Code { get; }
        public Func<OperationExecution<T>> Poll { get; }

        public static OperationExecution<T> Success(T reply) => new OperationExecution<T>(ExecutionState.Success, reply, null, null);
        public static OperationExecution<T> Pending(Func<OperationExecution<T>> poll) =>
            new OperationExecution<T>(ExecutionState.Pending, default, null, poll ?? throw new ArgumentNullException(nameof(poll)));
        public static OperationExecution<T> Rejected(string code) => new OperationExecution<T>(ExecutionState.Rejected, default, code, null);
        public static OperationExecution<T> RecoveryRequired() =>
            new OperationExecution<T>(ExecutionState.RecoveryRequired, default, "RecoveryRequired", null);
    }

    public enum OperationState { Completed, Rejected, Unavailable, RecoveryRequired }

    public sealed class OperationResult<T>
    {
        internal OperationResult(OperationState state, T reply, string code) { State = state; Reply = reply; Code = code; }

        public OperationState State { get; }
        public T Reply { get; }
        /// <summary>Why the call was rejected or unavailable; null when completed.</summary>
        public string Code { get; }
    }

    public sealed class RequestIdentity
    {
        internal RequestIdentity(string requestId, string operationId) { RequestId = requestId; OperationId = operationId; }
        public string RequestId { get; }
        public string OperationId { get; }
    }

    /// <summary>Passed to an operation handler on the authority.</summary>
    public sealed class AuthorityContext
    {
        internal AuthorityContext(bool isLocal, string senderId, RequestIdentity identity, SessionSnapshot session)
        { IsLocal = isLocal; SenderId = senderId; Identity = identity; Session = session; }

        public bool IsLocal { get; }
        public string SenderId { get; }
        public RequestIdentity Identity { get; }
        public SessionSnapshot Session { get; }
        public bool DecisionMade { get; private set; }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    /// <summary>Passed to a peer command handler on the target peer.</summary>
    public sealed class PeerCommandContext
    {
        internal PeerCommandContext(bool isLocal, bool verified, string senderId, RequestIdentity identity, SessionSnapshot session)
        { IsLocal = isLocal; ServerConnectionVerified = verified; SenderId = senderId; Identity = identity; Session = session; }

        public bool IsLocal { get; }
        public bool ServerConnectionVerified { get; }
        public string SenderId { get; }
        public RequestIdentity Identity { get; }
        public SessionSnapshot Session { get; }
        public bool DecisionMade { get; private set; }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    /// <summary>Handlers by id (Plugin.Services.Operations and Plugin.Services.PeerCommands).</summary>
    public sealed class OperationRegistry<TContext>
    {
        private sealed class Entry : IDisposable
        {
            internal OperationRegistry<TContext> Registry;
            internal ProductRegistration Owner;
            internal OperationDescriptor Descriptor;
            internal object Codec;
            internal object Handler;
            public void Dispose()
            {
                if (Registry.entries.TryGetValue(Descriptor.Id, out Entry live) && live == this)
                    Registry.entries.Remove(Descriptor.Id);
            }
        }

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<TContext, TRequest, OperationExecution<TReply>> handler)
        {
            if (registration == null || registration.IsDisposed) throw new ArgumentException("A live product registration is required.");
            if (descriptor == null || codec == null || handler == null) throw new ArgumentNullException();
            if (entries.ContainsKey(descriptor.Id)) throw new InvalidOperationException("Already registered: " + descriptor.Id);
            var entry = new Entry { Registry = this, Owner = registration, Descriptor = descriptor, Codec = codec, Handler = handler };
            entries.Add(descriptor.Id, entry);
            return entry;
        }

        internal void RemoveOwner(ProductRegistration owner)
        {
            var gone = new List<string>();
            foreach (var pair in entries) if (pair.Value.Owner == owner) gone.Add(pair.Key);
            foreach (string id in gone) entries.Remove(id);
        }

        internal void Clear() => entries.Clear();

        /// <summary>Encodes the request, decodes it "on the other side", runs the handler and settles the reply.</summary>
        internal Task<OperationResult<TReply>> Dispatch<TRequest, TReply>(string id, TRequest request,
            Func<RequestIdentity, TContext> context, string requestId, CancellationToken token)
        {
            if (token.IsCancellationRequested) return Task.FromCanceled<OperationResult<TReply>>(token);
            if (!Plugin.IsReady || id == null || !entries.TryGetValue(id, out Entry entry))
                return Task.FromResult(Dispatcher.Result<TReply>(OperationState.Unavailable, "NotRegistered"));
            if (!(entry.Codec is IOperationCodec<TRequest, TReply> codec) ||
                !(entry.Handler is Func<TContext, TRequest, OperationExecution<TReply>> handler))
                return Task.FromResult(Dispatcher.Result<TReply>(OperationState.Unavailable, "TypeMismatch"));
            TRequest received;
            try { received = codec.DecodeRequest(codec.EncodeRequest(request)); }
            catch (Exception) { return Task.FromResult(Dispatcher.Result<TReply>(OperationState.Unavailable, "CodecFailed")); }
            var identity = new RequestIdentity(requestId ?? Guid.NewGuid().ToString("N"), id);
            OperationExecution<TReply> first;
            try { first = handler(context(identity), received); }
            catch (Exception) { return Task.FromResult(Dispatcher.Result<TReply>(OperationState.Rejected, "HandlerFailed")); }
            var call = new Dispatcher.Call<TRequest, TReply>(codec, Plugin.Session.Generation, token);
            if (call.Settle(first)) return call.Task;
            Dispatcher.Add(call);
            return call.Task;
        }
    }

    /// <summary>Plugin.RequestClient: invokes an operation on the authority.</summary>
    public sealed class RequestClient
    {
        /// <summary>Sent by this process; local when this process is the authority.</summary>
        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operationId, TRequest request, CancellationToken token)
        {
            ZNet net = ZNet.instance;
            bool local = net != null && net.IsServer();
            return Invoke<TRequest, TReply>(operationId, request, local, ZNet.GetUID().ToString(CultureInfo.InvariantCulture), token);
        }

        /// <summary>Host/test: the same call as if it arrived from the given remote peer.</summary>
        public Task<OperationResult<TReply>> InvokeAsAsync<TRequest, TReply>(string senderId, string operationId, TRequest request,
            CancellationToken token) => Invoke<TRequest, TReply>(operationId, request, false, senderId, token);

        private static Task<OperationResult<TReply>> Invoke<TRequest, TReply>(string operationId, TRequest request, bool local,
            string sender, CancellationToken token)
        {
            SessionSnapshot session = Plugin.Session;
            if (!session.AuthorityReady)
                return Task.FromResult(Dispatcher.Result<TReply>(OperationState.Unavailable, "NoAuthority"));
            return Plugin.Services.Operations.Dispatch<TRequest, TReply>(operationId, request,
                identity => new AuthorityContext(local, sender, identity, Plugin.Session), null, token);
        }
    }

    /// <summary>Plugin.PeerCommandClient: sends a command to one peer (this process plays every peer).</summary>
    public sealed class PeerCommandClient
    {
        public Task<OperationResult<TReply>> SendAsync<TRequest, TReply>(string targetPeerId, string commandId, string requestId,
            TRequest request, CancellationToken token)
        {
            if (!long.TryParse(targetPeerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long target) || target == 0)
                return Task.FromResult(Dispatcher.Result<TReply>(OperationState.Unavailable, "UnknownPeer"));
            long self = ZNet.GetUID();
            bool local = target == self;
            // A command for another peer comes over the server connection, which this process holds.
            bool verified = !local && ZNet.instance != null && ZNet.instance.IsServer();
            return Plugin.Services.PeerCommands.Dispatch<TRequest, TReply>(commandId, request,
                identity => new PeerCommandContext(local, verified, self.ToString(CultureInfo.InvariantCulture), identity,
                    Plugin.Session), requestId, token);
        }
    }

    /// <summary>Settles executions; pending ones are re-polled once a frame by the frame pump.</summary>
    internal static class Dispatcher
    {
        internal interface IPending { bool Poll(); }

        private static readonly List<IPending> pending = new List<IPending>();

        internal static OperationResult<T> Result<T>(OperationState state, string code) => new OperationResult<T>(state, default, code);

        internal static void Add(IPending call)
        {
            pending.Add(call);
            CrucibleFramePump.Ensure();
        }

        internal static void PollAll()
        {
            if (pending.Count == 0) return;
            foreach (IPending call in pending.ToArray())
                if (call.Poll()) pending.Remove(call);
        }

        internal sealed class Call<TRequest, T> : IPending
        {
            private readonly IOperationCodec<TRequest, T> codec;
            private readonly long generation;
            private readonly CancellationToken token;
            private readonly TaskCompletionSource<OperationResult<T>> source = new TaskCompletionSource<OperationResult<T>>();
            private Func<OperationExecution<T>> next;

            internal Call(IOperationCodec<TRequest, T> codec, long generation, CancellationToken token)
            { this.codec = codec; this.generation = generation; this.token = token; }

            internal Task<OperationResult<T>> Task => source.Task;

            /// <summary>True when the call is settled; false when it stays pending.</summary>
            internal bool Settle(OperationExecution<T> execution)
            {
                if (execution == null) return Finish(OperationState.Rejected, default, "NoExecution");
                switch (execution.State)
                {
                    case ExecutionState.Pending:
                        next = execution.Poll;
                        return false;
                    case ExecutionState.Rejected:
                        return Finish(OperationState.Rejected, default, execution.Code);
                    case ExecutionState.RecoveryRequired:
                        return Finish(OperationState.RecoveryRequired, default, execution.Code);
                }
                T reply;
                try { reply = codec.DecodeReply(codec.EncodeReply(execution.Reply)); }
                catch (Exception) { return Finish(OperationState.Unavailable, default, "CodecFailed"); }
                return Finish(OperationState.Completed, reply, null);
            }

            public bool Poll()
            {
                if (token.IsCancellationRequested) { source.TrySetCanceled(token); return true; }
                if (Plugin.Session.Generation != generation || !Plugin.IsReady)
                    return Finish(OperationState.Unavailable, default, "SessionChanged");
                OperationExecution<T> execution;
                try { execution = next(); }
                catch (Exception) { return Finish(OperationState.Rejected, default, "HandlerFailed"); }
                return Settle(execution);
            }

            private bool Finish(OperationState state, T reply, string code)
            {
                source.TrySetResult(new OperationResult<T>(state, reply, code));
                return true;
            }
        }
    }
}
