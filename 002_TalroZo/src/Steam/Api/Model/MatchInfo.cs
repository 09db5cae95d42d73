/*
 * Data model for a match sent through the Steam API layer: the players plus a game mode kept both
 * as an enum and as a serializable string.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace TalroZo.Steam.Api.Model
{
    public class MatchInfo
    {
        public List<PlayerInfo> playersInfo { get; set; }
        /// <summary>
        /// Write-only setter that keeps the ignored enum and the serialized string in step; setting
        /// either property directly does not update the other.
        /// </summary>
        public ServerLogMatchProvider.GameMode GameModeInternal
        {
            set { GameModeEnum = value;  gameMode = value.ToString();  }
        }

        [IgnoreDataMember]
        public ServerLogMatchProvider.GameMode GameModeEnum { get; set; }
        public string gameMode { get; set; }
    }
}
