// Stand-in for the game's CraftingStation: not the game; only what the mod calls. Live stations list themselves.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    // the station's name token, e.g. "$piece_workbench"
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    // a station of that name whose build range holds the point, or null
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in m_allStations)
        {
            if (station && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }
}
