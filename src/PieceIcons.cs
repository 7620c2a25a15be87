/*
 * Builds sprites from game object templates by rendering their meshes off-screen. Get caches one
 * sprite per template name, and Take renders without caching. Both go through Render, which copies
 * visible mesh renderers onto a temporary stage on layer 31, frames them with an orthographic
 * camera and one directional light, and averages the 256-pixel render down to a 128-pixel sprite
 * with coverage alpha. Render changes fog, ambient, several shader globals and other lights'
 * culling masks, and restores them all in its finally block. Clear destroys cached sprites, and
 * Save writes any sprite region to a PNG.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Birdheim
{
    internal static class PieceIcons
    {
        /// <summary>
        /// Side length of the final icon. Render draws at twice this and averages each 2x2 block
        /// down to one pixel.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// Layer shared by the stage copies, the icon light and the camera, so the camera sees only
        /// the copies. Other lights are kept off it during rendering.
        /// </summary>
        private const int Layer = 31;

        /// <summary>
        /// Framing and lighting values, read on each Render. Yaw turns both camera and light, Pitch
        /// tilts the camera down, Fill is the share of the half-height the model takes, Light is
        /// the directional intensity, and Ambient is the flat ambient level. Changes affect only
        /// later renders; cached sprites keep their look until Clear.
        /// </summary>
        public static float Yaw = 20f;
        public static float Pitch = 10f;
        public static float Fill = 0.97f;
        public static float Light = 1.4f;
        public static float Ambient = 1.3f;
        /// <summary>
        /// Keyed by template name, so templates with the same name share one icon.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Global shader values that Render overrides to match its own light and later restores.
        /// </summary>
        private static readonly int s_sunDir = Shader.PropertyToID("_SunDir");
        private static readonly int s_sunColor = Shader.PropertyToID("_SunColor");
        private static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");
        private static readonly int s_wet = Shader.PropertyToID("_Wet");

        public static Sprite Get(GameObject template)
        {
            if (template == null) return null;
            // A cached sprite that was destroyed compares equal to null under Unity's operator, so
            // it is rendered again and replaced.
            if (s_sprites.TryGetValue(template.name, out var cached) && cached != null) return cached;

            var sprite = Render(template);
            // A null result (no usable mesh) is not cached, so the next call tries again.
            if (sprite != null) s_sprites[template.name] = sprite;
            return sprite;
        }

        /// <summary>
        /// Renders a fresh icon from the template without caching it.
        /// </summary>
        public static Sprite Take(GameObject template)
        {
            // The caller owns the returned sprite and its texture; Clear does not touch them.
            return template != null ? Render(template) : null;
        }

        private static Sprite Render(GameObject template)
        {
            // Everything made for the render is parented here, so the single DestroyImmediate in
            // finally removes it on every exit, including the early null return.
            var stage = new GameObject("Birdheim_IconStage");
            RenderTexture renderTexture = null;
            // Global render state is captured before anything changes, so finally can restore it
            // however the try block exits.
            bool savedFog = RenderSettings.fog;
            UnityEngine.Rendering.AmbientMode savedAmbientMode = RenderSettings.ambientMode;
            Color savedAmbientLight = RenderSettings.ambientLight;

            var sun = Shader.GetGlobalVector(s_sunDir);
            var sunColor = Shader.GetGlobalColor(s_sunColor);
            var ambientColor = Shader.GetGlobalColor(s_ambientColor);
            float savedWetness = Shader.GetGlobalFloat(s_wet);

            // Lights whose culling masks get changed, paired with their old masks for restoring.
            var mutedLights = new List<(Light light, int mask)>();
            try
            {
                stage.transform.position = new Vector3(0f, 6100f, 0f);

                Bounds bounds = default;
                bool haveBounds = false;
                var root = template.transform;
                foreach (MeshRenderer meshRenderer in template.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Skips disabled renderers and those under an inactive object between them and
                    // the template root (see Shown).
                    if (!Shown(meshRenderer.transform, root) || !meshRenderer.enabled)
                    {
                        continue;
                    }

                    MeshFilter meshFilter = meshRenderer.GetComponent<MeshFilter>();
                    // Renderers without a mesh, or under a HousedBirdView, are left out of the
                    // icon.
                    if (meshFilter == null || meshFilter.sharedMesh == null
                        || meshRenderer.GetComponentInParent<HousedBirdView>() != null)
                    {
                        continue;
                    }

                    var copy = new GameObject(meshRenderer.name) { layer = Layer };
                    copy.transform.SetParent(stage.transform, false);
                    // Gives the renderer's transform relative to the template root. Applying it
                    // locally under the stage rebuilds the model with its root at the stage
                    // origin, wherever the template itself sits.
                    Matrix4x4 matrix = root.worldToLocalMatrix * meshRenderer.transform.localToWorldMatrix;
                    copy.transform.localPosition = matrix.GetColumn(3);
                    copy.transform.localRotation = matrix.rotation;
                    copy.transform.localScale = matrix.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                    MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = meshRenderer.sharedMaterials;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    // Bounds start from the first copy's world bounds and grow to enclose each
                    // later copy, so they cover the whole staged model.
                    if (haveBounds)
                    {
                        bounds.Encapsulate(renderer.bounds);
                    }
                    else
                    {
                        bounds = renderer.bounds;
                        haveBounds = true;
                    }
                }

                if (!haveBounds)
                {
                    return null;
                }

                var lightGo = new GameObject("light");
                var light = lightGo.AddComponent<Light>();
                light.transform.SetParent(stage.transform, false);
                light.type = LightType.Directional;
                light.intensity = Light;
                light.color = new Color(1.0f, 0.96f, 0.9f);
                // The light reaches only the copies' layer and casts no shadows.
                light.cullingMask = 1 << Layer;
                light.shadows = LightShadows.None;
                // Yaw shifts the light by the same amount as the camera, so the lighting angle
                // relative to the view stays fixed when Yaw changes.
                light.transform.rotation = Quaternion.Euler(45f, Yaw - 40f, 0f);

                var cameraGo = new GameObject("camera");
                Camera camera = cameraGo.AddComponent<Camera>();
                camera.transform.SetParent(stage.transform, false);
                // Disabled so it draws only on the explicit Render call below.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // Transparent clear, so background pixels read back with zero RGB, which the
                // downsampling treats as empty.
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = 1 << Layer;
                camera.orthographic = true;
                // View direction: tilted down by Pitch and turned by 180 plus Yaw.
                Vector3 backward = Quaternion.Euler(Pitch, 180f + Yaw, 0f) * Vector3.forward;
                // radius is the bounding-sphere radius. The camera stands 4 radii back, so the
                // sphere spans 3r to 5r from it, inside the r to 8r clip range.
                float radius = bounds.extents.magnitude;
                camera.transform.position = bounds.center - backward * (radius * 4f);
                camera.transform.rotation = Quaternion.LookRotation(backward, Vector3.up);
                camera.nearClipPlane = radius;
                camera.farClipPlane = radius * 8f;

                // Projects the eight box corners into camera space; bits 0, 1 and 2 of i choose
                // the sign on x, y and z. The largest absolute x or y is the half-extent the
                // square view must hold.
                float half = 0f;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 q = camera.transform.InverseTransformPoint(p);
                    half = Mathf.Max(half, Mathf.Abs(q.x), Mathf.Abs(q.y));
                }

                // Dividing by Fill leaves a margin: with half 1.0 and Fill 0.97 the size is about
                // 1.031, so the widest axis fills 97% of the frame.
                camera.orthographicSize = half / Fill;

                // Fog off, a flat and slightly warm ambient, shader sun and ambient globals set to
                // the icon light, and wetness zeroed, so the scene's current values do not shade
                // the icon.
                RenderSettings.fog = false;
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(Ambient, Ambient * 0.97f, Ambient * 0.92f);
                Shader.SetGlobalVector(s_sunDir, -light.transform.forward);
                Shader.SetGlobalColor(s_sunColor, light.color * light.intensity);
                Shader.SetGlobalColor(s_ambientColor, RenderSettings.ambientLight);
                Shader.SetGlobalFloat(s_wet, 0f);

                // Each other light that would reach the copies' layer has that bit cleared for the
                // render. Its old mask is recorded first so finally can put it back.
                Light[] others = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
                for (int i = 0; i < others.Length; i++)
                {
                    Light other = others[i];
                    if (other != light && (other.cullingMask & (1 << Layer)) != 0)
                    {
                        mutedLights.Add((other, other.cullingMask));
                        other.cullingMask &= ~(1 << Layer);
                    }
                }

                // Temporary 256x256 target with a 24-bit depth buffer, released in finally.
                renderTexture = RenderTexture.GetTemporary(256, 256, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = renderTexture;
                camera.Render();
                // ReadPixels reads from the active render texture, so this one is swapped in
                // briefly and the previous one restored.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = renderTexture;
                var raw = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                raw.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                RenderTexture.active = previous;
                camera.targetTexture = null;

                Color32[] input = raw.GetPixels32();
                Object.Destroy(raw);

                const int src = 256;
                const int size = Size;
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        int rSum = 0, gSum = 0, bSum = 0, count = 0;
                        for (int dy = 0; dy < 2; dy++)
                        {
                            for (int dx = 0; dx < 2; dx++)
                            {
                                Color32 c = input[(y * 2 + dy) * src + x * 2 + dx];
                                // A sample counts as covered when any channel is non-zero, so pure
                                // black samples add nothing, whether background or model. lit is
                                // 255 or 0, so count ends as 255 times the number of covered
                                // samples.
                                int lit = c.r + c.g + c.b > 0 ? 255 : 0;
                                rSum += c.r * lit;
                                gSum += c.g * lit;
                                bSum += c.b * lit;
                                count += lit;
                            }
                        }

                        // Colour is the mean of the covered samples and alpha is coverage. With
                        // three of four covered, count is 765, alpha is 191, and each channel is
                        // the three-sample sum divided by 3. Fully empty blocks become transparent
                        // black.
                        pixels[y * size + x] = count > 0
                            ? new Color32((byte)(rSum / count), (byte)(gSum / count), (byte)(bSum / count),
                                (byte)(count / 4))
                            : default;
                    }
                }

                var output = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "Birdheim_Icon_" + template.name,
                    wrapMode = TextureWrapMode.Clamp,
                };
                output.SetPixels32(pixels);
                output.Apply();
                return Sprite.Create(output, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            }
            finally
            {
                // Runs on every exit path, including the null return and exceptions.
                RenderSettings.fog = savedFog;
                RenderSettings.ambientMode = savedAmbientMode;
                RenderSettings.ambientLight = savedAmbientLight;
                Shader.SetGlobalVector(s_sunDir, sun);
                Shader.SetGlobalColor(s_sunColor, sunColor);
                Shader.SetGlobalColor(s_ambientColor, ambientColor);
                Shader.SetGlobalFloat(s_wet, savedWetness);
                foreach ((Light light, int mask) in mutedLights)
                {
                    // Lights destroyed meanwhile are skipped.
                    if (light != null)
                    {
                        light.cullingMask = mask;
                    }
                }
                if (renderTexture != null)
                {
                    RenderTexture.ReleaseTemporary(renderTexture);
                }

                Object.DestroyImmediate(stage);
            }
        }

        /// <summary>
        /// True when every transform from t up to, but not including, root has activeSelf set.
        /// Root's own state and anything above it are not checked, so an inactive template still
        /// yields its shown parts.
        /// </summary>
        private static bool Shown(Transform t, Transform root)
        {
            while (t != null && t != root)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }

                t = t.parent;
            }

            return true;
        }

        /// <summary>
        /// Destroys each cached sprite and its texture, then empties the cache, so the next Get
        /// renders afresh.
        /// </summary>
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

        /// <summary>Saves the sprite's pixels as a PNG file.</summary>
        public static bool Save(Sprite sprite, string path)
        {
            if (sprite == null)
            {
                return false;
            }

            // Packed sprites are read from their textureRect, others from their rect.
            Rect source = sprite.packed ? sprite.textureRect : sprite.rect;
            Texture texture = sprite.texture;
            int w = Mathf.RoundToInt(source.width);
            int h = Mathf.RoundToInt(source.height);
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // Scale and offset map the sprite's region onto the whole target. For a 128-wide rect
            // at x 64 in a 256-wide texture, the x scale is 0.5 and the offset 0.25.
            Graphics.Blit(texture, target,
                new Vector2(source.width / texture.width, source.height / texture.height),
                new Vector2(source.x / texture.width, source.y / texture.height));
            // ReadPixels copies from the active target; the previous active texture is restored
            // after.
            RenderTexture.active = target;

            var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
            result.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            result.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);

            // Any existing file at path is overwritten.
            File.WriteAllBytes(path, result.EncodeToPNG());
            Object.Destroy(result);
            return true;
        }
    }
}
