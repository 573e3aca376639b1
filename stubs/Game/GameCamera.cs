// Stand-in for the game's GameCamera: not the game; only what the mod calls. Keeps the current shake; nothing is drawn.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private float m_shakeIntensity;
    private bool m_shakeContinous;

    private void Awake()
    {
        instance = this;
    }

    // a shake at point, weaker with distance and none beyond range; the strongest one wins
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance > range)
        {
            return;
        }
        float shake = strength * (1f - Mathf.Max(1f, distance) / range);
        if (shake > m_shakeIntensity)
        {
            m_shakeIntensity = shake;
            m_shakeContinous = continous;
        }
    }

    // a one-off shake dies away; a continuous one lasts a frame unless asked again
    private void LateUpdate()
    {
        m_shakeIntensity = m_shakeContinous ? 0f : Mathf.Max(0f, m_shakeIntensity - Time.deltaTime);
    }
}
