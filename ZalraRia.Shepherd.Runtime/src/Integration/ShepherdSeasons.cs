using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Breeding;
using Jotunn.Managers;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Integration
{
    internal sealed class SeasonSyncReceipt
    {
        private global::ZNet network;
        private global::ZRpc server;
        private string epoch="";
        private long world;

        internal void Observe()
        {
            network=global::ZNet.instance;
            server=network!=null && !network.IsServer()?network.GetServerRPC():null;
            epoch="";
            world=0;
            if(server!=null && server.IsConnected() && ZalraRia.Cyribex.Crucible.Plugin.IsReady)
            {
                SessionSnapshot session=ZalraRia.Cyribex.Crucible.Plugin.Session;
                if(session.Role==SessionRole.Client && !string.IsNullOrEmpty(session.SessionId))
                {
                    epoch=session.SessionId;
                    world=session.WorldId;
                }
            }
        }

        internal long CurrentGeneration
        {
            get
            {
                if(!ZalraRia.Cyribex.Crucible.Plugin.IsReady || network==null || server==null || !server.IsConnected() ||
                    !ReferenceEquals(network,global::ZNet.instance) || network.IsServer() ||
                    !ReferenceEquals(server,network.GetServerRPC()))return -1;
                SessionSnapshot session=ZalraRia.Cyribex.Crucible.Plugin.Session;
                if(session.Role!=SessionRole.Client || !session.AuthorityReady || session.WorldId==0 ||
                    string.IsNullOrEmpty(session.SessionId))return -1;
                if(epoch.Length==0)
                {
                    epoch=session.SessionId;
                    world=session.WorldId;
                }
                return epoch==session.SessionId && world==session.WorldId?session.Generation:-1;
            }
        }
    }

    internal static class ShepherdSeasons
    {
        private static SeasonSyncReceipt receipt=new SeasonSyncReceipt();
        private static ConfigEntry<string> facts;
        private static SeasonBreedRate reading;
        private static long generation=-1;
        private static float nextRead;
        private static bool bound;

        internal static SeasonBreedRate Current => reading;

        internal static SeasonBreedRate Breeding(bool enabled)
        {
            if(!enabled || !reading.Active)return default(SeasonBreedRate);
            return reading;
        }

        internal static void Initialize(ConfigFile file)
        {
            if(bound)return;
            facts=CyribexConfig.BindHidden(file,"Seasons","Effective Facts","",
                "Managed by Shepherd: optional season facts from the host. Do not edit.",ConfigScope.Session);
            SynchronizationManager.OnConfigurationSynchronized+=Synchronized;
            bound=true;
        }

        private static void Synchronized(object sender,Jotunn.Utils.ConfigurationSynchronizationEventArgs args)
        {
            if(Names(args.UpdatedPluginGUIDs))receipt.Observe();
            nextRead=0;
        }

        internal static void Tick()
        {
            if(!ZalraRia.Cyribex.Crucible.Plugin.IsReady || global::ZNet.instance==null || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady ||
                ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId==0 || string.IsNullOrEmpty(ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId))
            {
                reading=default(SeasonBreedRate);
                generation=-1;
                nextRead=0;
                return;
            }
            SessionSnapshot session=ZalraRia.Cyribex.Crucible.Plugin.Session;
            if(generation!=session.Generation)
            {
                reading=default(SeasonBreedRate);
                generation=session.Generation;
                nextRead=0;
            }
            if(Time.unscaledTime<nextRead)return;
            nextRead=Time.unscaledTime+0.25f;
            if(session.IsAuthority && global::ZNet.instance.IsServer())
            {
                string payload="";
                try
                {
                    Func<string> provider;
                    if(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.seasons.facts",
                        SeasonBreeding.Version,out provider) && provider!=null)payload=provider()??"";
                }
                catch(Exception)
                {
                    payload="";
                }
                if(!SeasonBreeding.TryParse(payload,out reading))
                {
                    payload="";
                    reading=default(SeasonBreedRate);
                }
                string wrapped=payload.Length==0?"":SeasonBreeding.Wrap(session.WorldId,session.SessionId,payload);
                if(facts!=null && facts.Value!=wrapped)CyribexConfig.Amend(facts,"com.cyribex.shepherd",
                    ConfigScope.Session,wrapped);
            }
            else
            {
                string payload;
                // Without the current capability receipt this deactivates the whole rate.
                if(!SeasonBreeding.TryUnwrap(receipt.CurrentGeneration==session.Generation && facts!=null?
                    CyribexConfig.Effective(facts,"com.cyribex.shepherd",ConfigScope.Session):"",
                    session.WorldId,session.SessionId,out payload) || !SeasonBreeding.TryParse(payload,out reading))
                    reading=default(SeasonBreedRate);
            }
        }

        internal static void Shutdown()
        {
            if(bound)
            {
                SynchronizationManager.OnConfigurationSynchronized-=Synchronized;
            }
            bound=false;
            facts=null;
            receipt=new SeasonSyncReceipt();
            reading=default(SeasonBreedRate);
            generation=-1;
            nextRead=0;
        }

        private static bool Names(IEnumerable<string> ids)
        {
            if(ids==null)return false;
            foreach(string id in ids)if(id=="com.cyribex.shepherd")return true;
            return false;
        }
    }
}
