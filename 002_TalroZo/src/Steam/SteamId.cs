namespace TalroZo.Steam
{
    /// <summary>
    /// A player's Steam account, made from the account id N of the server log's [U:1:N].
    /// </summary>
    public class SteamId
    {
        private readonly uint m_AccountId;

        public SteamId(uint i_AccountId)
        {
            m_AccountId = i_AccountId;
        }

        /// <summary>
        /// Renders STEAM_0:Y:Z with Y the lowest bit of the account id and Z the rest, for example
        /// 101 gives STEAM_0:1:50.
        /// </summary>
        public override string ToString()
        {
            return "STEAM_0:" + m_AccountId % 2 + ":" + m_AccountId / 2;
        }
    }
}
