// Stand-in for the game's BaseAI: not the game; only what the mod calls.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;

    public bool IsAggravatable()
    {
        return m_aggravatable;
    }

    // Factions decide who fights whom: the same side never, players and what they spawned stand together,
    // the dvergr stay out, and the monsters are against the players' side.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        var fa = a.GetFaction();
        var fb = b.GetFaction();
        if (fa == fb)
        {
            return false;
        }
        var aPlayers = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        var bPlayers = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (aPlayers && bPlayers)
        {
            return false;
        }
        // The dvergr keep to themselves unless aggravated.
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            return false;
        }
        return aPlayers || bPlayers;
    }
}
