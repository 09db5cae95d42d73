/*
 * Tests match detection end to end on temporary installs. A lobby line appended to the watched
 * server log must raise MatchDetected once, with its players by slot, while lobbies already in the
 * log surface only on Retry. A missing executable raises SettingsError, and a newer custom log
 * named in gameinfo.gi is watched instead. Each event is awaited with a timeout through
 * GameInstall.Next, which returns null when nothing arrives.
 */
using System.IO;
using Microsoft.Win32;
using TalroZo;
using Xunit;

namespace Plugins.Tests
{
    public class MatchDetectionTests
    {
        [Fact]
        public void LobbyAppendedAfterRepeatedInit_RaisesMatchDetectedOnceWithItsPlayers()
        {
            // ActiveUser under the current user's Steam key marks account 200 as the local player.
            // The finally block deletes it again.
            using (var steam = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valve\Steam\ActiveProcess"))
            using (var install = new GameInstall())
            {
                steam.SetValue("ActiveUser", 200);
                try
                {
                    // Init is called here and again inside StartMatch, so receiving exactly one
                    // event shows that repeated Init doesn't report the lobby twice.
                    install.Plugin.Init(install.Executable);
                    var match = install.StartMatch(101, 2, 3, 4, 5, 200);

                    Assert.Contains("\"gameMode\":\"DOTA_GAMEMODE_AP\"", match);
                    // Account 101 gives STEAM_0:1:50, because 101 % 2 = 1 and 101 / 2 = 50. Slots
                    // 0 to 4 are Radiant, and slot 5 holds account 200, which is Dire, local and
                    // STEAM_0:0:100.
                    Assert.Contains("{\"faction\":\"Radiant\",\"isLocalPlayer\":false,\"playerIndex\":0,\"steamId\":\"STEAM_0:1:50\"}", match);
                    Assert.Contains("{\"faction\":\"Radiant\",\"isLocalPlayer\":false,\"playerIndex\":4,\"steamId\":\"STEAM_0:1:2\"}", match);
                    Assert.Contains("{\"faction\":\"Dire\",\"isLocalPlayer\":true,\"playerIndex\":5,\"steamId\":\"STEAM_0:0:100\"}", match);
                    Assert.Null(GameInstall.Next(install.MatchDetected, 3));
                }
                finally
                {
                    steam.DeleteValue("ActiveUser", false);
                }
            }
        }

        [Fact]
        public void LobbyBeforeInit_IsReportedOnlyOnRetry()
        {
            // The lobby line exists before Init, so it is part of the log when watching starts
            // rather than a newly appended line.
            using (var install = new GameInstall(GameInstall.LobbyLine(1, "DOTA_GAMEMODE_TURBO", 7, 8)))
            {
                install.Plugin.Init(install.Executable);
                Assert.Null(GameInstall.Next(install.MatchDetected, 3));

                install.Plugin.Retry();
                var match = GameInstall.Next(install.MatchDetected);

                Assert.Contains("\"gameMode\":\"DOTA_GAMEMODE_TURBO\"", match);
                // Account 8 renders as STEAM_0:0:4, since its lowest bit is 0 and 8 / 2 = 4.
                Assert.Contains("\"steamId\":\"STEAM_0:0:4\"", match);
            }
        }

        [Fact]
        public void MissingExecutable_RaisesSettingsError()
        {
            using (var install = new GameInstall())
            {
                install.Plugin.Init(install.Executable + ".missing");

                Assert.Equal("Couldn't find game file: " + install.Executable + ".missing", GameInstall.Next(install.SettingsError));

                // Calls Processor.Init with the missing path and disposes it, so the test fails if
                // either call throws.
                var processor = new Processor();
                string error;
                processor.Init(install.Executable + ".missing", out error);
                processor.Dispose();
            }
        }

        [Fact]
        public void NewerCustomServerLog_IsWatchedInstead()
        {
            using (var install = new GameInstall())
            {
                var customLog = Path.Combine(install.Root, "game", "dota_custom", "server_log.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(customLog));
                File.WriteAllText(customLog, "");
                // The default log is set an hour older than the custom one, and gameinfo.gi lists
                // dota_custom ahead of dota as a Game search path. The test expects this pair of
                // conditions to switch watching to dota_custom.
                File.SetLastWriteTime(install.ServerLog, File.GetLastWriteTime(customLog).AddHours(-1));
                File.WriteAllText(Path.Combine(install.Root, "game", "dota", "gameinfo.gi"),
                    "\"GameInfo\"\n{\n\tFileSystem\n\t{\n\t\tSearchPaths\n\t\t{\n\t\t\tGame\t\tdota_custom\n\t\t\tGame\t\tdota\n\t\t}\n\t}\n}\n");

                install.Plugin.Init(install.Executable);
                Assert.Equal("dota_custom", GameInstall.Next(install.UsingCustomServerLog));

                // The lobby goes only into the custom log, so a MatchDetected event shows that
                // this file is the one being watched.
                File.AppendAllText(customLog, GameInstall.LobbyLine(2, "DOTA_GAMEMODE_CM", 11, 12));
                Assert.Contains("\"gameMode\":\"DOTA_GAMEMODE_CM\"", GameInstall.Next(install.MatchDetected));
            }
        }
    }
}
