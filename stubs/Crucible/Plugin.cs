// Stand-in for the Crucible framework: the plug-in facade, its services hub and the session, all in-process.
using System;
using BepInEx;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>The framework's static facade. Ready while the Crucible plug-in is loaded.</summary>
    public static class Plugin
    {
        public const string Guid = "com.cyribex.crucible";
        public const string Version = "0.3.32";

        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; } = new CrucibleServices();
        public static SessionSnapshot Session => SessionTracker.Current();
        public static RequestClient RequestClient { get; } = new RequestClient();
        public static PeerCommandClient PeerCommandClient { get; } = new PeerCommandClient();

        /// <summary>The world id the session reports (the host's world). Host/test setting; 0 means "no world".</summary>
        public static long WorldId { get; set; } = 1;

        /// <summary>Makes Crucible ready. The plug-in's Awake calls it; a test may call it directly.</summary>
        public static void Start()
        {
            IsReady = true;
            CrucibleFramePump.Ensure();
        }

        /// <summary>Makes Crucible not ready and drops every registry, so a later Start begins clean.</summary>
        public static void Stop()
        {
            IsReady = false;
            // Pending calls see Crucible gone and settle as unavailable.
            Dispatcher.PollAll();
            Services.Reset();
            CyribexConfig.Reset();
            CyribexStepAside.Reset();
            CyribexConversion.Reset();
            CyribexMenu.Reset();
            CyribexSkills.Reset();
            CyribexAuthority.Reset();
        }

        /// <summary>Starts a new session: the generation moves on and the session id changes.</summary>
        public static void RestartSession() => SessionTracker.Restart();
    }

    /// <summary>The services hub behind Plugin.Services.</summary>
    public sealed class CrucibleServices
    {
        private readonly System.Collections.Generic.Dictionary<string, ProductRegistration> products =
            new System.Collections.Generic.Dictionary<string, ProductRegistration>(StringComparer.Ordinal);

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideService StepAside { get; } = new StepAsideService();
        public OperationRegistry<AuthorityContext> Operations { get; } = new OperationRegistry<AuthorityContext>();
        public OperationRegistry<PeerCommandContext> PeerCommands { get; } = new OperationRegistry<PeerCommandContext>();

        /// <summary>Registers a product; one live registration per product guid.</summary>
        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (!Plugin.IsReady) throw new InvalidOperationException("Crucible is not ready.");
            if (products.ContainsKey(metadata.Guid))
                throw new InvalidOperationException("Product already registered: " + metadata.Guid);
            var registration = new ProductRegistration(metadata);
            products.Add(metadata.Guid, registration);
            return registration;
        }

        public bool IsRegistered(string productId) => productId != null && products.ContainsKey(productId);

        internal void Unregister(ProductRegistration registration)
        {
            if (products.TryGetValue(registration.Metadata.Guid, out var live) && ReferenceEquals(live, registration))
                products.Remove(registration.Metadata.Guid);
            Capabilities.RemoveOwner(registration);
            Operations.RemoveOwner(registration);
            PeerCommands.RemoveOwner(registration);
        }

        internal void Reset()
        {
            foreach (var registration in new System.Collections.Generic.List<ProductRegistration>(products.Values))
                registration.Dispose();
            products.Clear();
            Capabilities.Clear();
            Operations.Clear();
            PeerCommands.Clear();
            StepAside.Clear();
        }
    }

    public enum SessionRole { None, Host, Server, Client }

    /// <summary>A snapshot of the network session as Crucible sees it.</summary>
    public readonly struct SessionSnapshot
    {
        public SessionSnapshot(SessionRole role, string sessionId, long worldId, long generation,
            bool authorityReady, bool isAuthority)
        {
            Role = role; SessionId = sessionId; WorldId = worldId; Generation = generation;
            AuthorityReady = authorityReady; IsAuthority = isAuthority;
        }

        public SessionRole Role { get; }
        public string SessionId { get; }
        public long WorldId { get; }
        /// <summary>Moves on whenever the session restarts (ZNet's instance changes or RestartSession).</summary>
        public long Generation { get; }
        public bool AuthorityReady { get; }
        public bool IsAuthority { get; }
    }

    internal static class SessionTracker
    {
        private static object network;
        private static long generation;
        private static string sessionId = "";

        internal static SessionSnapshot Current()
        {
            ZNet net = ZNet.instance;
            // A destroyed instance compares equal to null, so it counts as "no session".
            object live = net != null ? net : null;
            if (!ReferenceEquals(live, network))
            {
                network = live;
                generation++;
                sessionId = live != null ? System.Guid.NewGuid().ToString("N") : "";
            }
            if (live == null)
                return new SessionSnapshot(SessionRole.None, "", 0, generation, false, false);
            bool server = net.IsServer();
            ZRpc rpc = server ? null : net.GetServerRPC();
            bool ready = server || (rpc != null && rpc.IsConnected());
            SessionRole role = server ? (CyribexHeadless.IsHeadless ? SessionRole.Server : SessionRole.Host) : SessionRole.Client;
            return new SessionSnapshot(role, sessionId, ready ? Plugin.WorldId : 0, generation, ready, server);
        }

        internal static void Restart()
        {
            generation++;
            sessionId = network != null ? System.Guid.NewGuid().ToString("N") : "";
        }
    }

    /// <summary>The Crucible plug-in as BepInEx loads it: Awake makes Crucible ready, OnDestroy not.</summary>
    [BepInPlugin(Plugin.Guid, "Crucible", Plugin.Version)]
    public sealed class CrucibleHost : BaseUnityPlugin
    {
        private void Awake()
        {
            CyribexLanguages.Bind(Config);
            Plugin.Start();
        }

        private void OnDestroy()
        {
            Plugin.Stop();
            CyribexLanguages.Bind(null);
        }
    }

    /// <summary>The Crucible UI plug-in; the kit itself needs no start-up.</summary>
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.21")]
    public sealed class CrucibleUiHost : BaseUnityPlugin
    {
    }
}
