// Stand-in for the game's camera, camera effects, HUD, weapon trail and sound effect components:
// not the game; only what the mod calls. Nothing is drawn or heard; they keep what is set on them.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // each shake asked for: where, its range and strength
    public readonly List<(Vector3 Point, float Range, float Strength)> Shakes = new List<(Vector3, float, float)>();

    private void Awake()
    {
        instance = this;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Shakes.Add((point, range, strength));
    }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    private PostProcessingBehaviour m_postProcessing;

    private void Awake()
    {
        instance = this;
        m_postProcessing = GetComponent<PostProcessingBehaviour>();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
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

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit;
    private Material _material;
}

// a game sound: plays one of its clips through the AudioSource beside it
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public bool m_playOnAwake = true;

    private void Start()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (m_playOnAwake && source && m_audioClips.Length > 0)
        {
            source.pitch = Random.Range(m_minPitch, m_maxPitch);
            source.PlayOneShot(m_audioClips[Random.Range(0, m_audioClips.Length)], Random.Range(m_minVol, m_maxVol));
        }
    }
}
