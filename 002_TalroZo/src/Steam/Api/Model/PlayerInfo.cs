/*
 * Data model for one player in a match: Steam id, slot index, local-player flag, and faction kept
 * as an ignored enum plus a serialized string, both set together through FactionInternal.
 */
using System.Runtime.Serialization;

namespace TalroZo.Steam.Api.Model
{
    public class PlayerInfo
    {
        public string steamId { get; set; }
        public int playerIndex { get; set; }
        public Faction FactionInternal
        {
            set { FactionEnum = value; faction = value.ToString(); }
        }

        [IgnoreDataMember]
        public Faction FactionEnum { get; set; }
        public string faction { get; set; }
        public bool isLocalPlayer { get; set; }
    }
}
