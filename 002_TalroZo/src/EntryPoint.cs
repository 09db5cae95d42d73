using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using TalroZo.Internal;
using TalroZo.Steam.Api.Model;
using TalroZo.Util;

namespace TalroZo
{
    /// <summary>
    /// Contains methods that are exposed to the DotaPlus client
    /// </summary>
    public class EntryPoint
    {
        /// <summary>
        /// Length of the fixed prefix that DetectPlayerHero strips from hero messages; the rest of
        /// the message is the hero name.
        /// </summary>
        private const int k_MessagePrefixLength = 22;

        /// <summary>
        /// Static, so the version logging and culture setup run once per process no matter how many
        /// instances are created.
        /// </summary>
        public static bool WasCtorEverCalled;

        /// <summary>
        /// This is so we know when the game pick finishes and ingame starts, so if we detect a hero within the first X seconds of the game, we can ignore it.
        /// </summary>
        private static DateTime s_TimeOfFirstIngame;

        /// <summary>
        /// While true, hero detections are not time-filtered; it becomes false at the first battle
        /// phase of a match.
        /// </summary>
        public static bool BeforeFirstTimeIngame = true;

        private static Processor s_DataProcessor;
        private static MatchData s_MatchData;

        #region Events

        /// <summary>
        /// When there was an error, typically setup/connection related (or it was called unexpectedly)
        /// </summary>
        public event Action<object> MatchStatsError;

        /// <summary>
        /// When a match is detected. (As in, we're attempting/trying to get its data)
        /// </summary>
        public event Action<object> MatchDetected;

        /// <summary>
        /// Invalid settings
        /// </summary>
        public event Action<object> SettingsError;

        public event Action<object> PlayerHeroPicked;

        public event Action<object> UsingCustomServerLog;
        #endregion Events

        public EntryPoint()
        {
            if (WasCtorEverCalled)
                return;

            WasCtorEverCalled = true;

            Logger.LogInfo("TalroZoObject v" + Assembly.GetExecutingAssembly().GetName().Version);

            CultureHelper.SetInvariantDefaultCulture();

            new ImageRecognizer().Initialize();
        }

        public void OnSettingsError(string errorMessage)
        {
            Logger.LogCritical("Settings error: " + errorMessage);

            ThreadPool.QueueUserWorkItem(state =>
            {
                Thread.Sleep(500);
                if (SettingsError != null)
                {
                    // Added this so the potential error handling method on the client side doesn't get called before DotaPlus finished caching stuff and such
                    SettingsError(errorMessage);
                }

                
            });
        }

        private static readonly object s_HeroAdditionLock = new object();
        private void OnMatchStatsError(string errorMessage)
        {
            if (MatchStatsError != null)
            {
                MatchStatsError(errorMessage);
            }
        }
        private void OnMatchDetected(MatchInfo matchInfo)
        {
            // A new match resets the phase state and replaces the hero list from the previous
            // match.
            BeforeFirstTimeIngame = true;
            s_MatchData = new MatchData {GameMode = matchInfo.GameModeEnum};
            if (MatchDetected != null)
            {
                try
                {
                    var playerInfosJson = JsonHelper.To<MatchInfo>(matchInfo);
                    MatchDetected(playerInfosJson);
                }
                catch
                {
                    if (MatchStatsError != null)
                    {
                        MatchStatsError("Could not parse match data.");
                    }
                }
            }
        }

        public void PickStageDetected()
        {
            if (BeforeFirstTimeIngame)
            {
                return;
            }
            // A pick phase after a battle phase turns the time filter on hero detections off again.
            BeforeFirstTimeIngame = true;
        }

        public void BattleDetected()
        {
            if (!BeforeFirstTimeIngame)
            {
                return;
            }

            // Only the first battle after a pick phase records the time; repeated calls keep the
            // original timestamp.
            s_TimeOfFirstIngame = DateTime.Now;
            BeforeFirstTimeIngame = false;
        }

        /// <summary>
        /// Starts the backend. If called multiple times whilst live, it will reset the match data processing part.
        /// </summary>
        /// <param name="path">the path of the game executable</param>
        public void Init(string path)
        {
            Logger.LogInfo("Init requested with path: " + path);

            if (s_DataProcessor == null)
            {
                s_DataProcessor = new Processor();
            }
            
            // Remove-then-add keeps a handler from being attached twice when Init is called again.
            s_DataProcessor.MatchReady -= OnMatchDetected;
            s_DataProcessor.MatchReady += OnMatchDetected;
            s_DataProcessor.MatchStatsError -= OnMatchStatsError;
            s_DataProcessor.MatchStatsError += OnMatchStatsError;
            s_DataProcessor.UsingCustomServerLog -= OnUsingCustomServerLog;
            s_DataProcessor.UsingCustomServerLog += OnUsingCustomServerLog;

            string error;
            s_DataProcessor.Init(path, out error);

            if (!string.IsNullOrEmpty(error))
            {
                OnSettingsError(error);
                return;
            }

            Logger.LogInfo("Initialized successfully.");
        }

        private void OnUsingCustomServerLog(string serverLogType)
        {
            if (UsingCustomServerLog != null)
            {
                UsingCustomServerLog(serverLogType);
            }
        }

        public void DetectPlayerHero(int playerId, string message)
        {
            // Drops detections in the first five seconds after the battle starts, so picks
            // replayed at that moment are not recorded.
            if (!BeforeFirstTimeIngame && (DateTime.Now - s_TimeOfFirstIngame).TotalSeconds <= 5)
            {
                return;
            }

            // A message no longer than the prefix would leave an empty or invalid hero name, so it
            // is ignored.
            if (string.IsNullOrEmpty(message) || k_MessagePrefixLength >= message.Length)
            {
                return;
            }
            
            ThreadPool.QueueUserWorkItem(state =>
            {
                var heroName = message.Substring(k_MessagePrefixLength);
                InternalStuff.DetectPlayerHeroImpl(this, playerId, heroName);
            });
        }

        public void Retry()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                s_DataProcessor?.RetryLastMatch();
            });
        }


        /// <summary>
        /// Assumes ten player slots in order, with 0 to 4 being Radiant; any other index, negative
        /// ones included, comes out as 0 to 4 Radiant or Dire for the rest.
        /// </summary>
        public static Faction GetPlayerFactionByIndex(int playerId)
        {
            return playerId <= 4
                ? Faction.Radiant
                : Faction.Dire;
        }

        /// <summary>
        /// Called by child DLL when an external hero pick is detected.
        /// </summary>
        public void OnPlayerHeroPicked(int playerId, string detectedHero)
        {
            try
            {
                if (s_MatchData == null || s_MatchData.Heroes == null)
                {
                    return;
                }

                lock (s_HeroAdditionLock)
                {
                    var faction = GetPlayerFactionByIndex(playerId);

                    // A false result means the hero was not added, so the pick is not announced.
                    if (!s_MatchData.AddHero(playerId, detectedHero, faction))
                    {
                        return;
                    }

                    // Keeps Heroes ordered by player index so the list stays stable as picks
                    // arrive.
                    s_MatchData.Heroes.Sort((x, y) =>
                    {
                        if (x.playerIndex < y.playerIndex)
                            return -1;
                        if (x.playerIndex <= y.playerIndex)
                            return 0;
                        return 1;
                    });

                    if (PlayerHeroPicked == null) return;

                    // First throws rather than returning null if nothing matches; the empty catch
                    // below absorbs that.
                    var hero = s_MatchData.Heroes.First(x => x.playerIndex == playerId);
                    if (hero == null)
                        return;

                    var heroJson = JsonHelper.To(hero);
                    PlayerHeroPicked(heroJson);
                }
            }
            catch
            {
            }
        }
    }
}
