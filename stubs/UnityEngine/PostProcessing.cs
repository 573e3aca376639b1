// Stand-in for Unity's post-processing stack v1 (UnityEngine.PostProcessing: PostProcessingBehaviour,
// PostProcessingProfile, ColorGradingModel): not Unity; only what the mod calls. The camera's profile
// holds the grading values; nothing is rendered.
using System;

namespace UnityEngine.PostProcessing
{
    // the component on the camera that applies its profile
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    // the asset holding the effect settings
    public class PostProcessingProfile : ScriptableObject
    {
        public ColorGradingModel colorGrading = new ColorGradingModel();
    }

    [Serializable]
    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    [Serializable]
    public class ColorGradingModel : PostProcessingModel
    {
        [Serializable]
        public struct BasicSettings
        {
            public float postExposure;
            public float temperature;
            public float tint;
            public float hueShift;
            public float saturation;
            public float contrast;

            // no change to the picture
            public static BasicSettings defaultSettings => new BasicSettings { saturation = 1f, contrast = 1f };
        }

        [Serializable]
        public struct Settings
        {
            public BasicSettings basic;

            public static Settings defaultSettings => new Settings { basic = BasicSettings.defaultSettings };
        }

        // a value copy, as in Unity: changes count once written back through settings
        public Settings settings { get; set; } = Settings.defaultSettings;
    }
}
