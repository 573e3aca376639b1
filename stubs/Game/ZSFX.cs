// Stand-in for the game's ZSFX: not the game; only what the mod calls. Plays one of its clips, at a random
// pitch and volume in its ranges, through the AudioSource beside it.
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_playOnAwake)
        {
            Play();
        }
    }

    public void Play()
    {
        if (m_audioSource == null || m_audioClips == null || m_audioClips.Length == 0)
        {
            return;
        }
        m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = Random.Range(m_minPitch, m_maxPitch);
        m_audioSource.volume = Random.Range(m_minVol, m_maxVol);
        m_audioSource.Play();
    }
}
