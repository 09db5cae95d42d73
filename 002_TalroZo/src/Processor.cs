/*
 * Finds the game's server log from the executable path, checks that it can be opened, and turns
 * matches reported by a ServerLogMatchProvider watching that log into MatchInfo objects raised
 * through MatchReady. Init must succeed before anything flows: it picks the log path, reads the
 * local Steam id, and hooks OnMatchesFound on a new provider. Each reported batch is handed to a
 * thread-pool worker, and ProcessMatch builds the player list under m_MatchProcessingLock.
 * RetryLastMatch replays the last batch, or asks the provider to read the log again. The lock
 * guards the state shared between these threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using TalroZo.Steam.Api.Model;
using TalroZo.Steam.Matches;
using TalroZo.Util;
using Match = TalroZo.Steam.Matches.Match;

namespace TalroZo
{
    /// <summary>
    /// Dispose only unhooks OnMatchesFound; the provider object stays in m_Server until a later
    /// Init replaces it.
    /// </summary>
    public class Processor : IDisposable
    {
        #region Events
        /// <summary>
        /// Called when a match is ready to be processed.
        /// </summary>
        /// <param name="matchInfo">contains steam IDs of each player.</param>
        public delegate void MatchReadyEventHandler(MatchInfo matchInfo);
        /// <summary>
        /// When something went wrong.
        /// </summary>
        /// <param name="errorMessage"></param>
        public delegate void MatchStatsErrorEventHandler(string errorMessage);

        /// <summary>
        /// Called when something went wrong with the settings.
        /// </summary>
        /// <param name="errorMessage"></param>
        public delegate void SettingsErrorEventHandler(string errorMessage);

        /// <summary>
        /// Called when a match is detected. (As in, we're attempting/trying to get its data)
        /// </summary>
        public delegate void MatchDetectedEventHandler();

        public delegate void FoundPlayerIndexEventHandler(int playerIndex);
        /// <summary>
        /// The string passed is the folder name read from gameinfo.gi.
        /// </summary>
        public delegate void UsingCustomServerLogHandler(string serverLogType);

        /// <summary>
        /// Called when a match is ready to be processed.
        /// </summary>
        public event MatchReadyEventHandler MatchReady;

        /// <summary>
        /// When something went wrong.
        /// </summary>
        public event MatchStatsErrorEventHandler MatchStatsError;

        /// <summary>
        /// When a match is detected. (As in, we're attempting/trying to get its data)
        /// </summary>
        public event MatchDetectedEventHandler MatchDetected;

        /// <summary>
        /// Raised synchronously from inside Init while the log is being chosen, so subscribers must
        /// attach before calling Init to see it.
        /// </summary>
        public event UsingCustomServerLogHandler UsingCustomServerLog;
        #endregion Events

        /// <summary>
        /// Guards m_MatchCurrentlyProcessed and m_LastMatchesFound, which the provider's callback,
        /// the thread-pool workers and RetryLastMatch all touch.
        /// </summary>
        private readonly object m_MatchProcessingLock = new object();
        private string m_ServerLogPath;

        /// <summary>
        /// Kept so RetryLastMatch can replay it; cleared on Init and once it is an hour old or
        /// older.
        /// </summary>
        private MatchesFoundEventArgs m_LastMatchesFound;
        /// <summary>
        /// Non-null only while ProcessMatch holds the lock; OnMatchesFound drops new batches while
        /// it is set.
        /// </summary>
        private Match m_MatchCurrentlyProcessed;

        private ServerLogMatchProvider m_Server;
        /// <summary>
        /// Holds the "STEAM_0:x:y" text from GetSteamIdFromRegistry, which is compared against each
        /// match Steam id's ToString.
        /// </summary>
        private string m_SteamId;

        /// <summary>
        /// Starts one minute in the past so the first retry clears the three-second throttle.
        /// </summary>
        private DateTime m_LastTimeRetried = DateTime.Now.AddMinutes(-1);

        /// <summary>
        /// Initializes the data processor. Needed to use it. (Won't wait for further data for matches that were played before initialization)
        /// </summary>
        /// <param name="path">the ow game file path</param>
        /// <param name="error">did it fail?</param>
        public void Init(string path, out string error)
        {
            // On failure m_Server is left as it was, so with no earlier Init, Dispose and
            // RetryLastMatch return early without doing anything.
            if (!ValidateSettings(path, out m_ServerLogPath, out error))
            {
                Logger.LogCritical("Failed to validate settings.");
                return;
            }

            // May be null if Steam reports no active user yet; ProcessMatch asks the registry
            // again in that case.
            m_SteamId = GetSteamIdFromRegistry();

            // Without this, a retry after a new Init would replay a batch from the previous log
            // instead of rereading it.
            m_LastMatchesFound = null;
            // Unhooks the log watcher of an earlier Init, so a repeat Init does not report each
            // match twice.
            Dispose();
            // Each successful Init builds a fresh provider on the path that was just validated.
            m_Server = new ServerLogMatchProvider(m_ServerLogPath);
            m_Server.MatchesFound += OnMatchesFound;
        }

        public void Dispose()
        {
            // m_Server is only assigned once Init gets past validation.
            if (m_Server == null)
            {
                return;
            }

            m_Server.MatchesFound -= OnMatchesFound;
        }

        /// <summary>
        /// Attempts to process a match that was detected in the server log file.
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="matchesFoundEventArgs">context</param>
        private void OnMatchesFound(object sender, MatchesFoundEventArgs matchesFoundEventArgs)
        {
            // The lock only makes this read consistent; the batch itself is processed later under
            // the same lock, so queued batches run one at a time.
            lock (m_MatchProcessingLock)
            {
                if (m_MatchCurrentlyProcessed != null)
                {
                    return;
                }
            }

            // Moves processing off the thread that raised MatchesFound.
            ThreadPool.QueueUserWorkItem(o =>
            {
                ProcessMatch(matchesFoundEventArgs);
            });
        }

        public void RetryLastMatch()
        {
            // Before a successful Init there is nothing to retry.
            if (m_Server == null)
            {
                return;
            }

            // A retry within three seconds of the last one is ignored.
            if (!((DateTime.Now - m_LastTimeRetried).TotalSeconds > 3))
            {
                return;
            }

            // Stamped before any work, so a retry that only rereads the log still counts toward
            // the throttle.
            m_LastTimeRetried = DateTime.Now;

            // No batch has been seen since Init, so the provider is asked to read the latest log
            // entries again.
            if (m_LastMatchesFound == null)
            {
                m_Server.ReadLatestEntries();
                return;
            }

            // For example, a batch found 70 minutes ago is discarded and the log is read again
            // instead of replaying the stale match.
            if ((DateTime.Now - m_LastMatchesFound.TimeCreated).TotalHours >= 1)
            {
                m_LastMatchesFound = null;
                m_Server.ReadLatestEntries();
                return;
            }

            // Replays through the normal path, so the retry is dropped if a match is being
            // processed.
            OnMatchesFound(this, m_LastMatchesFound);
        }

        /// <summary>
        /// Processes a match that was found in the server log file. Once processed, it triggers the MatchReady event.
        /// </summary>
        /// <param name="args">context</param>
        private void ProcessMatch(MatchesFoundEventArgs args)
        {
            lock (m_MatchProcessingLock)
            {
                // Only the last match of the batch is used; earlier matches in it are ignored.
                m_MatchCurrentlyProcessed = args.Matches.Last();
                // Stored before any handlers run, so a retry can replay this batch.
                m_LastMatchesFound = args;

                Logger.LogInfo("Processing match: " + m_MatchCurrentlyProcessed.LobbyId);

                var playersInfo = new List<PlayerInfo>();

                for (var i = 0; i < m_MatchCurrentlyProcessed.SteamIds.Count; i++)
                {
                    // playerIndex equals the list position, and faction comes from it: indexes 0
                    // to 4 are Radiant and 5 upward are Dire, so index 7 is Dire.
                    playersInfo.Add(new PlayerInfo { FactionInternal = EntryPoint.GetPlayerFactionByIndex(i), steamId = m_MatchCurrentlyProcessed.SteamIds[i].ToString(), playerIndex = i});
                }

                if (string.IsNullOrEmpty(m_SteamId))
                {
                    m_SteamId = GetSteamIdFromRegistry();
                }
                if (!string.IsNullOrEmpty(m_SteamId))
                {
                    // Only the first player whose id text matches is flagged; if the local user is
                    // not in the match, no one is.
                    var playerInfo = playersInfo.FirstOrDefault(x => x.steamId == m_SteamId);
                    if (playerInfo != null)
                        playerInfo.isLocalPlayer = true;
                }

                Logger.LogInfo("Match ready: " + m_MatchCurrentlyProcessed.LobbyId);
                // Handlers run on this worker inside the lock, so a batch arriving meanwhile sees
                // a match in progress and is dropped.
                OnMatchReady(new MatchInfo {playersInfo = playersInfo, GameModeInternal = m_MatchCurrentlyProcessed.Gamemode});

                m_MatchCurrentlyProcessed = null;
            }
        }

        /// <summary>
        /// Called when all is done.
        /// </summary>
        /// <param name="matchInfo"></param>
        private void OnMatchReady(MatchInfo matchInfo)
        {
            // Copying to a local keeps an unsubscribe between the null check and the call from
            // causing a null invocation.
            var handler = MatchReady;

            if (handler != null)
            {
                handler(matchInfo);
            }
        }

        #region Validation

        /// <summary>
        /// Validates all settings needed (server log).
        /// </summary>
        /// <param name="path"></param>
        /// <param name="serverLogPath"></param>
        /// <param name="error"></param>
        private bool ValidateSettings(string path, out string serverLogPath, out string error)
        {
            // Any exception from the log search, including the ones EnsureLogFilePermissions
            // rethrows, becomes an "Unknown: " error and a false result.
            try
            {
                // Assigned up front because both are passed on by ref.
                serverLogPath = "";
                error = "";

                if (!ValidateServerLog(path, ref serverLogPath, ref error))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogCritical("Error on ValidateSettings: " + ex);
                error = "Unknown: " + ex.Message;
                serverLogPath = "";
                return false;
            }

            return true;
        }

        private bool ValidateServerLog(string path, ref string serverLogPath, ref string error)
        {
            if (File.Exists(path))
            {
                var owGameFile = new FileInfo(path);
                // The grandparent of the executable's folder is taken as the game root. For
                // example, X\game\bin\win64\dota2.exe gives X\game\dota\server_log.txt.
                serverLogPath = Path.Combine(Path.Combine(owGameFile.Directory.Parent.Parent.FullName, "dota"), "server_log.txt");
            }
            else
            {
                Logger.LogError("Couldn't find game file: " + path);
                error = "Couldn't find game file: " + path;
                return false;
            }

            if (!File.Exists(serverLogPath))
            {
                // The fallback may leave serverLogPath unchanged if Steam or the Dota folder
                // cannot be found.
                FindServerLogFallback(ref serverLogPath);
            }

            Logger.LogInfo("Found server log at: " + serverLogPath);


            var owGameFile2 = new FileInfo(path);
            // gameinfo.gi is read from the same dota folder to see whether a different game folder
            // is active.
            var gameinfoFile = Path.Combine(Path.Combine(owGameFile2.Directory.Parent.Parent.FullName, "dota"), "gameinfo.gi");
            var gameFolder = "";
            if (File.Exists(gameinfoFile))
            {
                var gameInfoLines = File.ReadAllLines(gameinfoFile);

                // Able to parse: (skipping whitespace as well)
                // Game dota_imbalanced

                var readSearchPaths = false;
                // After the first line that reduces to "searchpaths" once whitespace is removed
                // and it is lowercased, the first line that splits into exactly two tokens, the
                // first being "Game" (case-sensitive), supplies the folder; lines with other token
                // counts are skipped.
                foreach (var line in gameInfoLines)
                {
                    if (!readSearchPaths)
                    {
                        var regexFilteredLine = Regex.Replace(line, @"\s+", "").ToLower();
                        if (regexFilteredLine == "searchpaths")
                        {
                            readSearchPaths = true;
                        }
                    }
                    else
                    {
                        // Runs of whitespace become a marker and the text is split on it, dropping
                        // the empty token that leading indentation leaves; a tab-indented "Game"
                        // line followed by a folder name yields two tokens.
                        var separatedLine = Regex.Replace(line, @"\s+", "<SEP>");
                        var results = separatedLine.Split(new [] {"<SEP>"}, StringSplitOptions.RemoveEmptyEntries);
                        if (results.Length == 2 && results[0] == "Game")
                        {
                            gameFolder = results[1];
                            break;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(gameFolder) && gameFolder.ToLower() != "dota")
                {
                    Logger.LogInfo("Found custom game path: " + gameFolder);

                    var customLog = Path.Combine(Path.Combine(owGameFile2.Directory.Parent.Parent.FullName, gameFolder), "server_log.txt");

                    if (File.Exists(customLog))
                    {
                        Logger.LogInfo("Found server log for custom game: " + customLog);

                        // The custom log wins if the default log is missing or was last written
                        // strictly later; on equal times the default is kept.
                        if (!File.Exists(serverLogPath) || new FileInfo(serverLogPath).LastWriteTime < new FileInfo(customLog).LastWriteTime)
                        {
                            if (!File.Exists(serverLogPath))
                            {
                                Logger.LogInfo("Found only custom log - using it.");
                            }
                            else
                            {
                                Logger.LogInfo("Found both custom log and original log but custom is newer - using custom log");
                            }
                            if (UsingCustomServerLog != null)
                            {
                                // Raised before serverLogPath changes, from inside Init.
                                UsingCustomServerLog(gameFolder);
                            }
                            serverLogPath = customLog;
                        }
                        else
                        {
                            Logger.LogWarning("Found both custom log and original log but original is newer - using original log (how is this possible?)");
                        }
                    }
                    else
                    {
                        Logger.LogWarning("Found custom log in gameinfo file but not the actual log, attempting to create folder.");
                        try
                        {
                            // Failures are ignored; serverLogPath keeps the default, and the
                            // existence check below decides the outcome.
                            Directory.CreateDirectory(Path.Combine(owGameFile2.Directory.Parent.Parent.FullName, gameFolder));
                        }
                        catch { }
                    }
                }
                else if (!string.IsNullOrEmpty(gameFolder) && gameFolder.ToLower() == "dota")
                {
                    Logger.LogInfo("No custom log is set.");
                }
                else
                {
                    Logger.LogWarning("Could not find custom log.");
                }
            }

            // The file listing below is only logged for diagnosis; errors in it are swallowed and
            // the result is still a failure.
            if (!File.Exists(serverLogPath))
            {
                Logger.LogInfo("Could not find log file.");
                try
                {
                    // This lists the folder one level above the game root.
                    foreach (var file in Directory.GetFiles(owGameFile2.Directory.Parent.Parent.Parent.FullName))
                    {
                        if (file.ToLower().Contains("server_log.txt"))
                        {
                            Logger.LogInfo("FOUND SERVER LOG FROM " + new FileInfo(file).LastWriteTime);
                        }
                        Logger.LogInfo(file);
                    }
                }
                catch
                {
                    
                }

                error = "Couldn't find any server log.";
                return false;
            }

            // Can throw; ValidateSettings turns that into an error.
            EnsureLogFilePermissions(serverLogPath);

            return true;
        }

        /// <summary>
        /// Opens the log read-write. On UnauthorizedAccessException it calls
        /// Utils.MakeFileReadWrite and Utils.AddWriteAccessToFile, then opens it again; if that is
        /// still refused, it renames the log to a backup and creates an empty one. Exceptions
        /// thrown from inside that catch go straight to the caller, because a sibling catch clause
        /// cannot catch them. Any other failure of the first open falls back to a read-only open,
        /// which is enough to return normally.
        /// </summary>
        private static void EnsureLogFilePermissions(string serverLogPath)
        {
            try
            {
                using (File.Open(serverLogPath, FileMode.Open, FileAccess.ReadWrite))
                {
                    
                }
            }
            catch (UnauthorizedAccessException)
            {
                Logger.LogError("No access to server log file. Attempting to get access...");

                Utils.MakeFileReadWrite(serverLogPath);
                Utils.AddWriteAccessToFile(serverLogPath);

                try
                {
                    using (File.Open(serverLogPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        Logger.LogInfo("Access set successfully.");
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    try
                    {
                        Logger.LogError("Failed to set access, trying to move file and recreate it.");
                        // The current tick count in the backup name keeps repeated attempts from
                        // colliding.
                        File.Move(serverLogPath, Path.Combine(new FileInfo(serverLogPath).Directory.FullName, string.Format("server_log_{0}.txt.bak", DateTime.Now.Ticks)));
                        // The handle from File.Create is closed at once, so the provider can open
                        // the new empty file.
                        File.Create(serverLogPath).Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogCritical("Failed to move and recreate: " + ex);
                        throw;
                    }
                    
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to set access: " + ex);
                    throw;
                }


            }
            catch (Exception ex)
            {
                // Reached for non-permission failures of the first open, such as an IOException;
                // only the read-only open below can still fail Init.
                Logger.LogWarning("Error while trying to access log file with write permission: " + ex);
                Logger.LogInfo("Trying to access with read permissions.");

                try
                {
                    using (File.Open(serverLogPath, FileMode.Open, FileAccess.Read))
                    {

                    }
                }
                catch (Exception ex2)
                {
                    Logger.LogWarning("Error while trying to access log file with read permission: " + ex2);
                    throw;
                }
            }
        }

        /// <summary>
        /// Attempts to find server_log.txt in steam lib folders.
        /// </summary>
        /// <param name="serverLogPath"></param>
        private static void FindServerLogFallback(ref string serverLogPath)
        {
            // Returns null if Steam's registry key or value is absent.
            var keyValue = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null) as string;

            if (keyValue == null)
            {
                Logger.LogError("Couldn't find Steam path.");
                return;
            }

            // First tries the default Steam library under the install path.
            var dotaPath = Path.Combine(keyValue, @"steamapps\common\dota 2 beta\game\dota");

            if (!Directory.Exists(dotaPath))
            {
                dotaPath = "";
                var libraryInfoPath = Path.Combine(keyValue, @"steamapps\libraryfolders.vdf");

                if (!File.Exists(libraryInfoPath))
                {
                    Logger.LogError("Can't find Steam library info file.");
                    return;
                }

                var libraryInfo = File.ReadAllText(libraryInfoPath);

                // libraryfolders.vdf is split on quote marks, and every token naming an existing
                // directory is tried as a library root, in file order; the first one holding the
                // Dota folder wins.
                var libraryInfoArray = libraryInfo.Split(new []{"\""}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var path in libraryInfoArray.Where(Directory.Exists))
                {
                    dotaPath = Path.Combine(path, @"steamapps\common\dota 2 beta\game\dota");

                    if (Directory.Exists(dotaPath))
                    {
                        break;
                    }

                    // Reset so that if no library matches, the empty check below reports failure.
                    dotaPath = "";
                }
            }

            if (string.IsNullOrEmpty(dotaPath))
            {
                Logger.LogError("Can't find Dota path.");
                return;
            }

            // The file itself is not checked here; ValidateServerLog tests whether it exists.
            serverLogPath = Path.Combine(dotaPath, "server_log.txt");

            Logger.LogInfo("Found fallback server log: " + serverLogPath);
        }

        private static string GetSteamIdFromRegistry()
        {
            string steamId = null;
            try
            {
                // ActiveUser is read as a numeric account id; zero, a missing value or unparsable
                // text leaves the result null, and parse errors are swallowed.
                var keyValue = Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Valve\\Steam\\ActiveProcess", "ActiveUser", null);
                if (keyValue != null)
                {
                    var accountId = int.Parse(keyValue.ToString());

                    if (accountId > 0)
                    {
                        // The low bit becomes the middle field and half the id the last field;
                        // 12345 is odd, so it gives STEAM_0:1:6172.
                        if (accountId % 2 == 0)
                        {
                            steamId = "STEAM_0:0:" + (accountId / 2);
                        }
                        else
                        {
                            steamId = "STEAM_0:1:" + (accountId / 2);
                        }
                    }
                }
            }
            catch { }

            return steamId;
        }

        #endregion
    }
}
