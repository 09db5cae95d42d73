/*
 * Holds one player slot's detected hero. Only playerIndex, heroName and pickConfirmed are
 * serialized; faction and the detection counters stay in memory for MatchData.AddHero to update.
 */
using System.Runtime.Serialization;

namespace TalroZo
{
    public class HeroInfo
    {
        public int playerIndex { get; set; }
        public string heroName { get; set; }
        [IgnoreDataMember]
        public Faction Faction { get; set; }
        [IgnoreDataMember]
        public int NumTimesDetectedInARow { get; set; } 
        [IgnoreDataMember]
        public bool PickReported { get; set; }
        public bool pickConfirmed { get; set; }
    }
}
