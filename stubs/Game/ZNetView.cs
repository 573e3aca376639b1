// Stand-in for the game's ZNetView: not the game; only what the mod calls. Each live instance gets its own ZDO.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // set while spawning something that must stay local: its view gets no ZDO
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_forceDisableInit ? null : new ZDO();
    }

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        m_zdo?.SetOwner(ZNet.GetUID());
    }
}
