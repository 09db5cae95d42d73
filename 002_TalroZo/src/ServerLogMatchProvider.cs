using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using TalroZo.Steam;
using TalroZo.Steam.Matches;
using TalroZo.Util;
using Match = TalroZo.Steam.Matches.Match;

namespace TalroZo
{
    /// <summary>
    /// Watches the game's server log, about once a second, and raises MatchesFound with the matches
    /// of the lobby lines that the game added since the last batch. Lobbies already in the log when
    /// it starts are not reported, except by ReadLatestEntries.
    /// </summary>
    public class ServerLogMatchProvider
    {
        /// <summary>
        /// The log's own game-mode names.
        /// </summary>
        public enum GameMode
        {
            DOTA_GAMEMODE_NONE,
            DOTA_GAMEMODE_AP,
            DOTA_GAMEMODE_CM,
            DOTA_GAMEMODE_RD,
            DOTA_GAMEMODE_SD,
            DOTA_GAMEMODE_AR,
            DOTA_GAMEMODE_INTRO,
            DOTA_GAMEMODE_HW,
            DOTA_GAMEMODE_REVERSE_CM,
            DOTA_GAMEMODE_XMAS,
            DOTA_GAMEMODE_TUTORIAL,
            DOTA_GAMEMODE_MO,
            DOTA_GAMEMODE_LP,
            DOTA_GAMEMODE_POOL1,
            DOTA_GAMEMODE_FH,
            DOTA_GAMEMODE_CUSTOM,
            DOTA_GAMEMODE_CD,
            DOTA_GAMEMODE_BD,
            DOTA_GAMEMODE_ABILITY_DRAFT,
            DOTA_GAMEMODE_EVENT,
            DOTA_GAMEMODE_ARDM,
            DOTA_GAMEMODE_1V1MID,
            DOTA_GAMEMODE_ALL_DRAFT,
            DOTA_GAMEMODE_TURBO,
            DOTA_GAMEMODE_MUTATION
        }

        /// <summary>
        /// For example: 12/13/2026 - 11:00:00: 127.0.0.1:27015 (Lobby 123 DOTA_GAMEMODE_AP
        /// 0:[U:1:101] 1:[U:1:2]) (Party 456 0:[U:1:101]). The server may also be =[A:1:n:n] or
        /// loopback, and the Party group may be missing.
        /// </summary>
        private static readonly Regex s_LobbyLine = new Regex(
            @"^(?<date>\d\d/\d\d/\d{4} - \d\d:\d\d:\d\d): (?:(?<ip>\d+\.\d+\.\d+\.\d+):(?<port>\d+)|\S+) \(Lobby (?<lobby>\d+) (?<mode>\w+)(?<players>[^)]*)\)(?: \(Party \d+(?<party>[^)]*)\))?");
        private static readonly Regex s_AccountId = new Regex(@"\[U:1:(\d+)\]");

        private readonly string m_ServerLogPath;
        private readonly object m_ReadLock = new object();
        private readonly Timer m_PollTimer;
        private string m_LastLobbyLine;
        private long m_LastLength;

        public event EventHandler<MatchesFoundEventArgs> MatchesFound;

        public ServerLogMatchProvider(string serverLogPath)
        {
            m_ServerLogPath = serverLogPath;
            m_LastLobbyLine = ReadLobbyLines().LastOrDefault();
            m_PollTimer = new Timer(state => ReadNewEntries(), null, 1000, 1000);
        }

        /// <summary>
        /// Rereads the whole log and raises MatchesFound with all its matches, when there are any.
        /// </summary>
        public void ReadLatestEntries()
        {
            lock (m_ReadLock)
            {
                Report(ReadLobbyLines());
            }
        }

        private void ReadNewEntries()
        {
            try
            {
                lock (m_ReadLock)
                {
                    long length = new FileInfo(m_ServerLogPath).Length;
                    if (length == m_LastLength)
                    {
                        return;
                    }

                    m_LastLength = length;
                    // A log that no longer holds the last known lobby was started anew, so all of
                    // its lobbies are new.
                    var lobbyLines = ReadLobbyLines();
                    Report(lobbyLines.Skip(lobbyLines.LastIndexOf(m_LastLobbyLine) + 1).ToList());
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to read server log: " + ex.Message);
            }
        }

        private void Report(List<string> lobbyLines)
        {
            if (lobbyLines.Count == 0)
            {
                return;
            }

            m_LastLobbyLine = lobbyLines.Last();
            var handler = MatchesFound;
            if (handler != null)
            {
                handler(this, new MatchesFoundEventArgs(lobbyLines.Select(ParseMatch).ToList()));
            }
        }

        /// <summary>
        /// The lobby lines of the log, oldest first. The game keeps the log open, so it is shared
        /// for reading and writing, and a line not yet ended is left for the next read.
        /// </summary>
        private List<string> ReadLobbyLines()
        {
            string text;
            using (var stream = new FileStream(m_ServerLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }

            return text.Substring(0, text.LastIndexOf('\n') + 1)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => s_LobbyLine.IsMatch(line))
                .ToList();
        }

        private static Match ParseMatch(string lobbyLine)
        {
            var fields = s_LobbyLine.Match(lobbyLine);
            var mode = fields.Groups["mode"].Value;
            return new Match
            {
                Date = DateTime.ParseExact(fields.Groups["date"].Value, "MM/dd/yyyy - HH:mm:ss", CultureInfo.InvariantCulture),
                IpAddress = fields.Groups["ip"].Success ? new IPEndPoint(IPAddress.Parse(fields.Groups["ip"].Value), int.Parse(fields.Groups["port"].Value)) : null,
                LobbyId = long.Parse(fields.Groups["lobby"].Value),
                Gamemode = Enum.IsDefined(typeof(GameMode), mode) ? (GameMode)Enum.Parse(typeof(GameMode), mode) : GameMode.DOTA_GAMEMODE_NONE,
                SteamIds = ParseSteamIds(fields.Groups["players"].Value),
                PartySteamIds = ParseSteamIds(fields.Groups["party"].Value)
            };
        }

        private static IList<SteamId> ParseSteamIds(string slots)
        {
            return s_AccountId.Matches(slots).Cast<System.Text.RegularExpressions.Match>()
                .Select(slot => new SteamId(uint.Parse(slot.Groups[1].Value)))
                .ToList();
        }
    }
}
