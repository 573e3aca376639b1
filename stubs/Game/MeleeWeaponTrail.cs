// Stand-in for the game's MeleeWeaponTrail: not the game; only what the mod and the other stand-ins touch. Nothing is drawn.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    private bool _emit = true;
    // read by name by the mod
    private Material _material;

    public bool Emit
    {
        set => _emit = value;
    }
}
