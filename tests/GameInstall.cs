using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using TalroZo;

namespace Plugins.Tests
{
    /// <summary>
    /// A game install laid out in a temp folder (game/bin/win64/dota2.exe, game/dota/server_log.txt),
    /// and an EntryPoint whose events are collected as the host would receive them.
    /// </summary>
    internal sealed class GameInstall : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "talrozo-" + Guid.NewGuid().ToString("N"));
        public readonly EntryPoint Plugin = new EntryPoint();
        public readonly BlockingCollection<object> MatchDetected = new BlockingCollection<object>();
        public readonly BlockingCollection<object> SettingsError = new BlockingCollection<object>();
        public readonly BlockingCollection<object> PlayerHeroPicked = new BlockingCollection<object>();
        public readonly BlockingCollection<object> UsingCustomServerLog = new BlockingCollection<object>();

        public GameInstall(string existingLog = "")
        {
            Directory.CreateDirectory(Path.Combine(Root, "game", "bin", "win64"));
            Directory.CreateDirectory(Path.Combine(Root, "game", "dota"));
            File.WriteAllText(Executable, "");
            File.WriteAllText(ServerLog, existingLog);
            Plugin.MatchDetected += MatchDetected.Add;
            Plugin.SettingsError += SettingsError.Add;
            Plugin.PlayerHeroPicked += PlayerHeroPicked.Add;
            Plugin.UsingCustomServerLog += UsingCustomServerLog.Add;
        }

        public string Executable
        {
            get { return Path.Combine(Root, "game", "bin", "win64", "dota2.exe"); }
        }

        public string ServerLog
        {
            get { return Path.Combine(Root, "game", "dota", "server_log.txt"); }
        }

        /// <summary>
        /// A lobby line as the game writes it, the players in slots 0, 1, ... in the given order.
        /// </summary>
        public static string LobbyLine(long lobbyId, string gameMode, params uint[] accountIds)
        {
            var slots = string.Join(" ", accountIds.Select((id, slot) => slot + ":[U:1:" + id + "]"));
            return "12/13/2026 - 11:00:00: 127.0.0.1:27015 (Lobby " + lobbyId + " " + gameMode + " " + slots + ") (Party 9 0:[U:1:" + accountIds[0] + "])\n";
        }

        public static string Next(BlockingCollection<object> raised, int seconds = 10)
        {
            object payload;
            return raised.TryTake(out payload, seconds * 1000) ? (string)payload : null;
        }

        /// <summary>
        /// Inits on this install and waits for the match of a lobby line appended to its log.
        /// </summary>
        public string StartMatch(params uint[] accountIds)
        {
            Plugin.Init(Executable);
            File.AppendAllText(ServerLog, LobbyLine(1, "DOTA_GAMEMODE_AP", accountIds));
            return Next(MatchDetected);
        }

        /// <summary>
        /// A 64x64 portrait message whose 8x8 blocks are bright where the hash has a bit set.
        /// </summary>
        public static string Portrait(ulong hash, bool colour)
        {
            var bright = colour ? Color.FromArgb(230, 160, 40) : Color.FromArgb(200, 200, 200);
            var dark = colour ? Color.FromArgb(30, 60, 140) : Color.FromArgb(50, 50, 50);
            using (var image = new Bitmap(64, 64))
            using (var png = new MemoryStream())
            {
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        image.SetPixel(x, y, (hash >> (63 - (y / 8 * 8 + x / 8)) & 1) == 1 ? bright : dark);
                    }
                }

                image.Save(png, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
