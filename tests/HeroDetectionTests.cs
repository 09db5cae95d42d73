/*
 * Drives hero detection with portrait messages. Each test starts a match on a temporary install,
 * sends PNG portraits drawn from fixed 64-bit hashes for one player slot, and waits on the
 * collected PlayerHeroPicked events. Pauses of 200 ms between messages and about 5.5 s after
 * BattleDetected give the plug-in's timed work room to run.
 */
using System.Threading;
using Xunit;

namespace Plugins.Tests
{
    public class HeroDetectionTests
    {
        /// <summary>
        /// Portrait draws each hash as its 8x8 block pattern, and the assertions expect these to be
        /// named axe and bane.
        /// </summary>
        private const ulong k_Axe = 868859303617316097;
        private const ulong k_Bane = 1755414827557588751;

        private static void Detect(GameInstall install, int playerId, string message, int times)
        {
            for (int i = 0; i < times; i++)
            {
                install.Plugin.DetectPlayerHero(playerId, message);
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void FifthIdenticalPortrait_RaisesPlayerHeroPicked()
        {
            using (var install = new GameInstall())
            {
                Assert.NotNull(install.StartMatch(1, 2, 3, 4, 5));

                Detect(install, 3, GameInstall.Portrait(k_Axe, true), 4);
                // After four identical colour portraits no event may arrive within one second, and
                // the fifth then raises the pick unconfirmed.
                Assert.Null(GameInstall.Next(install.PlayerHeroPicked, 1));
                Detect(install, 3, GameInstall.Portrait(k_Axe, true), 1);

                Assert.Equal("{\"heroName\":\"axe\",\"pickConfirmed\":false,\"playerIndex\":3}", GameInstall.Next(install.PlayerHeroPicked));
            }
        }

        [Fact]
        public void GrayscalePortraitAndBarePrefixBeforeBattle_AreIgnored()
        {
            using (var install = new GameInstall())
            {
                Assert.NotNull(install.StartMatch(1, 2, 3, 4, 5));

                // Five gray portraits of the same hash, and a data URL with no image bytes, are
                // both expected to raise nothing before battle.
                Detect(install, 1, GameInstall.Portrait(k_Axe, false), 5);
                Detect(install, 2, "data:image/png;base64,", 5);

                Assert.Null(GameInstall.Next(install.PlayerHeroPicked, 2));
            }
        }

        [Fact]
        public void AfterBattle_ChangedHeroIsConfirmedAtOnce()
        {
            using (var install = new GameInstall())
            {
                Assert.NotNull(install.StartMatch(1, 2, 3, 4, 5));
                Detect(install, 2, GameInstall.Portrait(k_Axe, true), 5);
                Assert.Contains("\"axe\"", GameInstall.Next(install.PlayerHeroPicked));

                install.Plugin.BattleDetected();
                // The pause lets the plug-in register the battle first. After it, a single gray
                // portrait of a different hero is confirmed at once, where five colour ones were
                // needed before.
                Thread.Sleep(5500);
                Detect(install, 2, GameInstall.Portrait(k_Bane, false), 1);

                Assert.Equal("{\"heroName\":\"bane\",\"pickConfirmed\":true,\"playerIndex\":2}", GameInstall.Next(install.PlayerHeroPicked));
            }
        }
    }
}
