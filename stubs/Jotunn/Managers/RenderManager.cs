// Stand-in for Jotunn's RenderManager: not the library; there is no renderer here, so every render is a blank sprite.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager _instance;

        // the three-quarter view of item icons
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        private const int IconSize = 128;

        public static RenderManager Instance => _instance ?? (_instance = new RenderManager());

        // a blank square sprite of icon size; null without a target
        public Sprite Render(RenderRequest renderRequest)
        {
            if (!renderRequest.Target)
                return null;
            var texture = new Texture2D(IconSize, IconSize);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; } = true;
        }
    }
}
