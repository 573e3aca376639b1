// Stand-in for the game's CameraEffects: not the game; only what the mod reads (the camera's post-processing).
using UnityEngine;
using UnityEngine.PostProcessing;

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
