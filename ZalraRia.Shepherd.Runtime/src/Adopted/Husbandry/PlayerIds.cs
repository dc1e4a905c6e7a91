namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    /// <summary>Resolves stable player IDs from character ZDOs and maps them to their current peers.</summary>
    public static class PlayerIds
    {
        public static long Of(ZDOID character)
        {
            // 0 means no player could be resolved; callers must treat it as "not found".
            if (character.IsNone() || ZDOMan.instance == null)
            {
                return 0L;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(character);
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        public static long PeerOf(long playerId)
        {
            Player local = Player.m_localPlayer;
            // The local player resolves without the player list, so this works even before a
            // network session exists.
            if (local != null && local.GetPlayerID() == playerId)
            {
                return ZNet.GetUID();
            }

            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return 0L; // No network session yet; treat as currently offline, never as a crash.
            }

            // A reconnect can mint a new peer while the player keeps a stable PlayerID.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // Matches on the player ID stored in each character ZDO; that ZDO's owner is the
                // peer controlling the character now.
                long peer = OwnerOf(info.m_characterID, playerId);
                if (peer != 0L)
                {
                    return peer;
                }
            }

            // No match means the player is treated as offline.
            return 0L;
        }

        private static long OwnerOf(ZDOID character, long playerId)
        {
            ZDO zdo = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            return zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId ? zdo.GetOwner() : 0L;
        }
    }
}
