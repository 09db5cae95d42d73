/*
 * Tracks the heroes detected for each player slot in a match, under a lock on the Heroes list.
 * AddHero turns a stream of repeated detections into a single "report this pick" signal. It counts
 * identical consecutive detections per player. Before the first time in game it reports once.
 * Afterwards it confirms a pick either on repetition or at once when the name changes.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalroZo
{
    public class MatchData
    {
        public List<HeroInfo> Heroes = new List<HeroInfo>();
        public Faction PlayerFaction { get; set; }

        public ServerLogMatchProvider.GameMode GameMode { get; set; }

        /// <summary>
        /// Returns true only when the caller should act on this detection; the first detection for
        /// a new player always returns false.
        /// </summary>
        public bool AddHero(int playerId, string name, Faction faction)
        {
            lock (Heroes)
            {
                HeroInfo existing = Heroes.FirstOrDefault(x => x.playerIndex == playerId);
                if (existing != null)
                {
                    // A null or empty detection for a known player removes that player's entry, so
                    // the next detection starts over as a new player.
                    if (string.IsNullOrEmpty(name))
                    {
                        Heroes.Remove(existing);
                        return false;
                    }

                    // Worked trace before the first time in game: the first detection adds the
                    // entry with count 0, and each repeat increments it, so the fifth identical
                    // detection (count 4) returns true once. The count is then reset and
                    // PickReported blocks further reports. After the first time in game the count
                    // is not reset, so every repeat from count 4 onward returns true.
                    if (existing.heroName == name)
                    {
                        existing.NumTimesDetectedInARow++;
                        // 4th such detection filters out imager recognition hiccups; gives image recognition
                        // engine about 4-5 seconds.
                        if (EntryPoint.BeforeFirstTimeIngame && !existing.PickReported && existing.NumTimesDetectedInARow >= 4)
                        {
                            existing.NumTimesDetectedInARow = 0;
                            existing.PickReported = true;
                            return true;
                        }
                        if (!EntryPoint.BeforeFirstTimeIngame && existing.NumTimesDetectedInARow >= 4)
                        {
                            existing.pickConfirmed = true;
                            return true;
                        }

                        return false;
                    }
                    // A different name restarts the count. Before the first time in game the pick
                    // must be seen again repeatedly; afterwards the change is reported and
                    // confirmed at once.
                    existing.NumTimesDetectedInARow = 0;
                    existing.heroName = name;
                    if (EntryPoint.BeforeFirstTimeIngame)
                    {
                        existing.PickReported = false;
                        return false;
                    }
                    existing.PickReported = true;
                    existing.pickConfirmed = true;
                    return true;
                }

                // New entries are refused for an empty name, when the list already holds ten, or
                // when the player's faction already has more than five entries.
                if (string.IsNullOrEmpty(name) ||
                    Heroes.Count == 10 ||
                    faction == Faction.Radiant && Heroes.Count(x => x.Faction == Faction.Radiant) > 5 ||
                    faction == Faction.Dire && Heroes.Count(x => x.Faction == Faction.Dire) > 5)
                {
                    return false;
                }

                var info = new HeroInfo
                {
                    playerIndex = playerId,
                    heroName = name,
                    Faction = faction,
                    NumTimesDetectedInARow = 0
                };
                Heroes.Add(info);
            }

            return false;
        }
    }
}
