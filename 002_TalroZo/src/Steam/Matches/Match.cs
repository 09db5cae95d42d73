/*
 * Plain data holder for one found match: time, server endpoint, lobby id, game mode, and the Steam
 * ids of all players and of the party.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace TalroZo.Steam.Matches
{
    public class Match
    {
        public DateTime Date { get; set; }
        public IPEndPoint IpAddress { get; set; }
        public long LobbyId { get; set; }
        public ServerLogMatchProvider.GameMode Gamemode { get; set; }
        public IList<SteamId> SteamIds { get; set; }
        public IList<SteamId> PartySteamIds { get; set; }
    }
}
