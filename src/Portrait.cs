/*
 * Renders a portrait sprite of a bird prefab. The prefab's RandomFlyingBird model is instantiated
 * on an off-screen stage at layer 31 and captured with a perspective camera and one directional
 * light. The result is tinted by the species' PortraitShade, and exactly black background pixels
 * become transparent. Sprites are cached by prefab name until Clear destroys them, and TryYaw
 * turns the model on every new render.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
    internal static class Portrait
    {
        /// <summary>
        /// Render and sprite size; unlike the piece icons, there is no downsampling.
        /// </summary>
        private const int Size = 256;
        private const int Layer = 31;

        public static float TryYaw;

        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();

        public static Sprite Get(string prefabName)
        {
            if (s_sprites.TryGetValue(prefabName, out Sprite cached) && cached != null) return cached;

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var flying = prefab != null ? prefab.GetComponent<RandomFlyingBird>() : null;
            // Single-model birds use their flying model, others their landed model. A missing
            // scene, prefab, component or model returns null, which is not cached.
            var model = flying != null
                ? (flying.m_singleModel ? flying.m_flyingModel : flying.m_landedModel)
                : null;
            if (model == null) return null;

            var stage = new GameObject("Birdheim_PortraitStage");
            RenderTexture renderTexture = null;
            try
            {
                stage.transform.position = new Vector3(0f, 6000f, 0f);
                GameObject holder = Object.Instantiate(model, stage.transform, false);
                holder.SetActive(true);
                holder.transform.localPosition = Vector3.zero;

                holder.transform.localRotation = Quaternion.Euler(0f, 335f + TryYaw, 0f);
                // Every child moves to layer 31, so the camera and light, both limited to that
                // layer, see the whole model.
                foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = Layer;
                }

                Bounds bounds = default;
                bool first = true;
                // Without the includeInactive flag, only renderers on active objects count toward
                // the bounds.
                foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>())
                {
                    if (first)
                    {
                        bounds = renderer.bounds;
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                }

                // With nothing to frame, null is returned and finally still disposes of the stage.
                if (first) return null;

                var lightGo = new GameObject("light");
                var light = lightGo.AddComponent<Light>();
                light.transform.SetParent(stage.transform, false);
                light.type = LightType.Directional;
                light.intensity = 0.45f;

                light.color = new Color(1.0f, 0.95f, 0.88f);
                light.cullingMask = 1 << Layer;
                light.transform.rotation = Quaternion.Euler(35f, -40f, 0f);

                var cameraGo = new GameObject("camera");
                Camera camera = cameraGo.AddComponent<Camera>();
                camera.transform.SetParent(stage.transform, false);
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = 1 << Layer;
                camera.fieldOfView = 22f;

                // A sphere of radius r just fits a field of view f at distance r / sin(f/2); the
                // 0.72 factor moves the camera closer so the model fills more. With f of 22 and r
                // of 1, this gives about 1 / 0.191 * 0.72 ≈ 3.77.
                float distance = bounds.extents.magnitude / Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.72f;
                Vector3 back = Quaternion.Euler(8f, 0f, 0f) * Vector3.back;
                // Subtracting back times minus distance puts the camera distance units along back:
                // a little above the centre and on its -z side. LookAt then aims it at the centre.
                camera.transform.position = bounds.center - back * -distance;
                camera.transform.LookAt(bounds.center);
                camera.nearClipPlane = distance * 0.2f;
                camera.farClipPlane = distance * 3f;

                renderTexture = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = renderTexture;
                camera.Render();

                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = renderTexture;
                var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Birdheim_Portrait" };
                texture.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                RenderTexture.active = previous;

                Color32[] pixels = texture.GetPixels32();
                // Unknown species use a shade of 0.5.
                float shade = Species.ByPrefab(prefabName)?.PortraitShade ?? 0.5f;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];
                    // Only pixels with exactly zero RGB become transparent; all others become
                    // opaque. Channels are scaled by shade, green 4% more and blue 24% more with
                    // blue capped at 255. With shade 0.5, (200,200,200) becomes (100,104,124).
                    bool bg = p.r + p.g + p.b == 0;
                    pixels[i] = new Color32(
                        (byte)(p.r * shade),
                        (byte)(p.g * shade * 1.04f),
                        (byte)Mathf.Min(255f, p.b * shade * 1.24f),
                        bg ? (byte)0 : (byte)255);
                }

                texture.SetPixels32(pixels);
                texture.Apply();
                camera.targetTexture = null;
                var sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
                s_sprites[prefabName] = sprite;
                return sprite;
            }
            finally
            {
                if (renderTexture != null) RenderTexture.ReleaseTemporary(renderTexture);
                // Destroy is deferred, so the stage lingers until the end of the frame.
                Object.Destroy(stage);
            }
        }

        public static void Clear()
        {
            foreach (Sprite sprite in s_sprites.Values)
            {
                if (sprite != null)
                {
                    Object.Destroy(sprite.texture);
                    Object.Destroy(sprite);
                }
            }

            s_sprites.Clear();
        }
    }
}
