/*
 * Event data carrying a list of found matches plus the local time the arguments were created.
 */
using System;
using System.Collections.Generic;

namespace TalroZo.Steam.Matches
{
    public class MatchesFoundEventArgs : EventArgs
    {
        public DateTime TimeCreated;

        private readonly IList<Match> m_Matches;

        public MatchesFoundEventArgs(IList<Match> i_Matches)
        {
            // Stores the caller's list reference as is, so later changes to that list show through
            // Matches.
            m_Matches = i_Matches;
            TimeCreated = DateTime.Now;
        }

        public IList<Match> Matches
        {
            get { return m_Matches; }
        }
    }
}
