/*
 * Names the two teams that a match's player slots are split into.
 */
namespace TalroZo
{
    public enum Faction
    {
        Radiant,
        Dire
    }
}
