// Stand-in for Unity's UI pieces (Canvas, RenderMode, RectTransform and UnityEngine.UI's Graphic, Image, RawImage):
// not Unity; only what the mod calls. Layout values and colours are stored; nothing is drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
    }

    // a Transform with a layout box: the box runs from the anchors (shares of the parent's box)
    // moved by offsetMin (lower left corner) and offsetMax (upper right corner) in pixels.
    // Adding one to a GameObject puts it in place of the plain Transform, as in Unity.
    public class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; } = new Vector2(-50f, -50f);
        public Vector2 offsetMax { get; set; } = new Vector2(50f, 50f);

        internal override void CopyLayout(Transform from)
        {
            if (!(from is RectTransform r))
                return;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            offsetMin = r.offsetMin;
            offsetMax = r.offsetMax;
        }
    }
}

namespace UnityEngine.UI
{
    // a drawn UI element: a colour over its RectTransform's box
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;

        // Unity's Graphic requires a RectTransform: the object gets one when it has only a plain Transform
        public RectTransform rectTransform =>
            transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}
