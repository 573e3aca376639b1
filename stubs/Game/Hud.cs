// Stand-in for the game's Hud: not the game; only what the mod calls. Nothing is drawn.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    // stand-in-only: how many times the empty stamina bar has flashed
    public int m_staminaFlashes;

    private void Awake()
    {
        instance = this;
    }

    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashes++;
    }
}
