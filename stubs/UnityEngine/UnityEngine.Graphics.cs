// Stand-in for the Unity engine (rendering, meshes, textures, materials, cameras, lights, audio, animation): a plain replacement written for the Birdheim example and tests. Nothing is drawn; sounds play silently.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, RFloat = 14, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum SpriteMeshType { FullRect, Tight }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    // ---------- textures ----------
    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => true;
        internal Color32[] m_pixels = Array.Empty<Color32>();

        internal Color32 Sample(float u, float v)
        {
            if (m_width <= 0 || m_height <= 0 || m_pixels.Length < m_width * m_height) return default;
            int x = Mathf.Clamp((int)(u * m_width), 0, m_width - 1), y = Mathf.Clamp((int)(v * m_height), 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        private bool m_readable = true;
        public override bool isReadable => m_readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = Math.Max(0, width); m_height = Math.Max(0, height); format = textureFormat;
            m_pixels = new Color32[m_width * m_height];
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color32(205, 205, 205, 255);
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        /// <summary>
        /// The mip level is ignored in this stub, which keeps no mipmaps; in Unity each level has
        /// its own, smaller pixel array.
        /// </summary>
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors) { if (colors.Length < m_width * m_height) throw new ArgumentException("Array size must be at least width*height"); m_pixels = (Color32[])colors.Clone(); }
        /// <summary>
        /// Does nothing in this stub; in Unity, Apply uploads the changed pixels to the GPU, and
        /// until then rendering uses the old ones.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// In this stub the only effect is the readable flag; in Unity this also uploads the pixels
        /// and, when updateMipmaps is true, rebuilds the mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_readable = false; }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture, this stub writes default (transparent black) pixels,
            // while Unity reads from the screen.
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= m_width || ty >= m_height) continue;
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    m_pixels[ty * m_width + tx] = rt != null && sx >= 0 && sy >= 0 && sx < rt.m_width && sy < rt.m_height ? rt.m_pixels[sy * rt.m_width + sx] : default;
                }
        }
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            using var ms = new System.IO.MemoryStream();
            void Chunk(string type, byte[] data)
            {
                byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
                WriteBE(ms, (uint)data.Length);
                ms.Write(t, 0, 4); ms.Write(data, 0, data.Length);
                uint crc = Crc(t, 0xFFFFFFFFu); crc = Crc(data, crc) ^ 0xFFFFFFFFu;
                WriteBE(ms, crc);
            }
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var hdr = new System.IO.MemoryStream();
            WriteBE(hdr, (uint)tex.m_width); WriteBE(hdr, (uint)tex.m_height);
            hdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk("IHDR", hdr.ToArray());
            var raw = new System.IO.MemoryStream();
            for (int y = tex.m_height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.m_width; x++) { Color32 c = tex.m_pixels[y * tex.m_width + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) { raw.Position = 0; raw.CopyTo(zs); }
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return ms.ToArray();
        }
        private static void WriteBE(System.IO.Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        private static uint[] s_crc;
        private static uint Crc(byte[] data, uint crc)
        {
            if (s_crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                s_crc = t;
            }
            foreach (byte b in data) crc = s_crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        /// <summary>Reads 8-bit PNGs (grey, grey+alpha, RGB, RGBA, palette; not interlaced).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80) return false;
                int pos = 8, w = 0, h = 0, colorType = 0, depth = 8;
                byte[] palette = null, trns = null;
                var idat = new System.IO.MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int start = pos + 8;
                    if (type == "IHDR")
                    {
                        w = (data[start] << 24) | (data[start + 1] << 16) | (data[start + 2] << 8) | data[start + 3];
                        h = (data[start + 4] << 24) | (data[start + 5] << 16) | (data[start + 6] << 8) | data[start + 7];
                        depth = data[start + 8]; colorType = data[start + 9];
                        if (data[start + 12] != 0) return false;
                    }
                    else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, start, palette, 0, len); }
                    else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, start, trns, 0, len); }
                    else if (type == "IDAT") idat.Write(data, start, len);
                    else if (type == "IEND") break;
                    pos = start + len + 4;
                }
                if (depth != 8) return false;
                int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : 4;
                idat.Position = 0;
                var raw = new System.IO.MemoryStream();
                using (var zs = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) zs.CopyTo(raw);
                byte[] r = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var cur = new byte[stride];
                var pixels = new Color32[w * h];
                int p = 0;
                for (int y = 0; y < h; y++)
                {
                    int filter = r[p++];
                    Array.Copy(r, p, cur, 0, stride); p += stride;
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int add = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                        cur[i] = (byte)(cur[i] + add);
                    }
                    int row = h - 1 - y;
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * channels;
                        Color32 px;
                        switch (colorType)
                        {
                            case 0: px = new Color32(cur[o], cur[o], cur[o], 255); break;
                            case 2: px = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                            case 3: int k = cur[o]; px = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); break;
                            case 4: px = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                            default: px = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                        }
                        pixels[row * w + x] = px;
                    }
                    var t = prev; prev = cur; cur = t;
                }
                tex.m_width = w; tex.m_height = h; tex.m_pixels = pixels;
                return true;
            }
            catch (Exception) { return false; }
        }
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_width = width; m_height = height; this.depth = depth; this.format = format; sRGB = readWrite == RenderTextureReadWrite.sRGB;
            m_pixels = new Color32[width * height];
        }
        /// <summary>
        /// Each call makes a new render texture in this stub; Unity keeps a pool and may hand back
        /// one that was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format, readWrite);
        /// <summary>
        /// In this stub the texture only counts as destroyed; in Unity it goes back to the pool for
        /// later GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.m_destroyed = true; }
        /// <summary>
        /// Nothing is allocated in this stub, so Create always returns true and Release does
        /// nothing; in Unity these create and free the GPU resource.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>
        /// The material is ignored in this stub, which only copies texels; Unity renders the source
        /// through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        /// <summary>Copies source into dest, sampling source at uv * scale + offset (nearest texel).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture target = dest ?? RenderTexture.active;
            if (source == null || target == null) return;
            for (int y = 0; y < target.m_height; y++)
                for (int x = 0; x < target.m_width; x++)
                {
                    float u = (x + 0.5f) / target.m_width * scale.x + offset.x, v = (y + 0.5f) / target.m_height * scale.y + offset.y;
                    target.m_pixels[y * target.m_width + x] = source.Sample(u, v);
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Always false in this stub; in Unity this is true when the sprite is packed into an
        /// atlas.
        /// </summary>
        public bool packed => false;
        /// <summary>
        /// Centred on the origin in this stub, whatever the pivot; in Unity the sprite's bounds are
        /// shifted by its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        /// <summary>
        /// extrude and meshType are ignored in this stub; Unity uses them to build the sprite's
        /// mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit);
            s.border = border;
            return s;
        }
    }

    // ---------- shaders and materials ----------
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        internal static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();

        /// <summary>Shaders are known by name; any name asked for exists.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) { id = s_names.Count + 1; s_ids[name] = id; s_names.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= s_names.Count ? s_names[id - 1] : "";
        public static void SetGlobalFloat(string name, float value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int id, float value) => s_globals[id] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => s_globals.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public static void SetGlobalColor(string name, Color value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int id, Color value) => s_globals[id] = value;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int id) => s_globals.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public static void SetGlobalVector(string name, Vector4 value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => s_globals[id] = value;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => s_globals.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
    }

    public class Material : Object
    {
        internal Dictionary<int, object> m_props = new Dictionary<int, object>();
        private Shader m_shader;

        public Material(Shader shader) { m_shader = shader; }
        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_props = new Dictionary<int, object>(source.m_props);
            m_name = source.m_name;
        }
        public Shader shader { get => m_shader; set => m_shader = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>A property exists once it has been set on this material (or one it was copied from).</summary>
        public bool HasProperty(string name) => m_props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_props.ContainsKey(id);
        public void SetFloat(string name, float v) => m_props[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => m_props[id] = v;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset property gives 0 in this stub; in Unity it gives the default value declared by
        /// the shader.
        /// </summary>
        public float GetFloat(int id) => m_props.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color v) => m_props[Shader.PropertyToID(name)] = v;
        public void SetColor(int id, Color v) => m_props[id] = v;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_props.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public void SetTexture(string name, Texture v) => m_props[Shader.PropertyToID(name)] = v;
        public void SetTexture(int id, Texture v) => m_props[id] = v;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => m_props.TryGetValue(id, out object v) ? v as Texture : null;
    }

    // ---------- meshes ----------
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        private Vector4[] m_tangents = Array.Empty<Vector4>();
        private Vector2[] m_uv = Array.Empty<Vector2>(), m_uv2 = Array.Empty<Vector2>();
        private Color[] m_colors = Array.Empty<Color>();
        private BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        private List<int[]> m_submeshes = new List<int[]> { Array.Empty<int>() };
        private List<MeshTopology> m_topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private Bounds m_bounds;
        private bool m_readable = true;

        public Mesh() { }
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Vector2[] uv2 { get => (Vector2[])m_uv2.Clone(); set => m_uv2 = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (int[] s in m_submeshes) l.AddRange(s); return l.ToArray(); }
            set { m_submeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; m_topologies = new List<MeshTopology> { MeshTopology.Triangles }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count < value) { m_submeshes.Add(Array.Empty<int>()); m_topologies.Add(MeshTopology.Triangles); }
                while (m_submeshes.Count > value && m_submeshes.Count > 0) { m_submeshes.RemoveAt(m_submeshes.Count - 1); m_topologies.RemoveAt(m_topologies.Count - 1); }
            }
        }
        public int[] GetTriangles(int submesh) => (int[])m_submeshes[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_submeshes[submesh]); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        /// <summary>
        /// calculateBounds is ignored and the bounds are not recalculated in this stub; in Unity,
        /// passing true recalculates the bounds from the vertices.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; m_submeshes[submesh] = (int[])triangles.Clone(); m_topologies[submesh] = MeshTopology.Triangles; }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(m_vertices); }
        public void SetVertices(List<Vector3> v) { m_vertices = v.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> n) => m_normals = n.ToArray();
        public void SetNormals(Vector3[] n) => normals = n;
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_uv = uvs.ToArray(); else if (channel == 1) m_uv2 = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else if (channel == 1) uv2 = uvs; }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_submeshes[i].Length;
            int[] tri = m_submeshes[index];
            var b = new Bounds();
            bool first = true;
            foreach (int t in tri)
            {
                if (t < 0 || t >= m_vertices.Length) continue;
                if (first) { b = new Bounds(m_vertices[t], Vector3.zero); first = false; } else b.Encapsulate(m_vertices[t]);
            }
            return new SubMeshDescriptor(start, tri.Length, m_topologies[index]) { bounds = b };
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
        public void RecalculateTangents()
        {
            var t = new Vector4[m_vertices.Length];
            for (int i = 0; i < t.Length; i++) t[i] = new Vector4(1f, 0f, 0f, 1f);
            m_tangents = t;
        }
        public void MarkDynamic() { }
        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored in this stub, which has no vertex layout to keep.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>(); m_normals = Array.Empty<Vector3>(); m_tangents = Array.Empty<Vector4>();
            m_uv = Array.Empty<Vector2>(); m_uv2 = Array.Empty<Vector2>(); m_colors = Array.Empty<Color>(); m_boneWeights = Array.Empty<BoneWeight>();
            m_submeshes = new List<int[]> { Array.Empty<int>() }; m_topologies = new List<MeshTopology> { MeshTopology.Triangles };
            m_bounds = default;
        }
    }

    // ---------- renderers ----------
    public class Renderer : Component
    {
        internal Material[] m_materials = Array.Empty<Material>();
        private bool m_instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; m_instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); m_instanced = false; } }
        /// <summary>The renderer's own copies of its materials, made the first time they are asked for.</summary>
        public Material material
        {
            get { Instance(); return m_materials.Length > 0 ? m_materials[0] : null; }
            set => sharedMaterial = value;
        }
        public Material[] materials { get { Instance(); return (Material[])m_materials.Clone(); } set => sharedMaterials = value; }
        private void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            m_materials = (Material[])m_materials.Clone();
            for (int i = 0; i < m_materials.Length; i++)
                if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Setting this is ignored in this stub; in Unity it overrides the bounds used for culling.
        /// </summary>
        public Bounds localBounds { get => LocalBounds; set { } }
        /// <summary>World bounds of the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
                Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
                return new Bounds(c, new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z)) * 2f);
            }
            // Ignored in this stub, so the bounds always come from the local bounds; in Unity
            // setting this overrides the renderer's world bounds.
            set { }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalBounds; } }
    }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;
        private bool m_instanced;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (!m_instanced && m_mesh != null) { m_mesh = Object.Instantiate(m_mesh); m_instanced = true; }
                return m_mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        private Bounds m_localBounds;
        internal override Bounds LocalBounds => m_localBounds.size != Vector3.zero ? m_localBounds : sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
        public new Bounds localBounds { get => LocalBounds; set => m_localBounds = value; }
        /// <summary>A snapshot of the mesh in the renderer's space (no skinning is run: the bind pose is the pose).</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// In this stub the bind pose is baked as it is, and bones and blend shapes have no effect.
        /// In Unity the baked mesh holds the skinned, current pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh == null) return;
            Vector3[] v = sharedMesh.vertices;
            if (useScale) { Vector3 s = transform.lossyScale; for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s); }
            mesh.vertices = v;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    /// <summary>
    /// No LOD is ever picked or switched in this stub; the levels are only stored and handed back
    /// as copies.
    /// </summary>
    public class LODGroup : Component
    {
        private LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public LOD[] GetLODs()
        {
            var copy = new LOD[m_lods.Length];
            for (int i = 0; i < copy.Length; i++) { copy[i] = m_lods[i]; copy[i].renderers = (Renderer[])(m_lods[i].renderers ?? Array.Empty<Renderer>()).Clone(); }
            return copy;
        }
        public void SetLODs(LOD[] lods)
        {
            m_lods = new LOD[lods?.Length ?? 0];
            for (int i = 0; i < m_lods.Length; i++) { m_lods[i] = lods[i]; m_lods[i].renderers = (Renderer[])(lods[i].renderers ?? Array.Empty<Renderer>()).Clone(); }
        }
    }

    // ---------- camera, light, environment ----------
    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_all = new List<Camera>();
        public Camera() { s_all.Add(this); }
        public static Camera main
        {
            get
            {
                s_all.RemoveAll(c => c.m_destroyed);
                foreach (Camera c in s_all) if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        private Matrix4x4 WorldToView() => Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        /// <summary>Screen point (pixels) of a world point; z is the distance along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToView().MultiplyPoint3x4(position);
            float w = pixelWidth, h = pixelHeight;
            if (orthographic)
                return new Vector3((v.x / (orthographicSize * aspect) * 0.5f + 0.5f) * w, (v.y / orthographicSize * 0.5f + 0.5f) * h, v.z);
            float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float z = Mathf.Abs(v.z) < 1E-6f ? 1E-6f : v.z;
            return new Vector3((v.x * f / aspect / z * 0.5f + 0.5f) * w, (v.y * f / z * 0.5f + 0.5f) * h, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            float f = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            Vector3 local = orthographic
                ? new Vector3((p.x - 0.5f) * 2f * orthographicSize * aspect, (p.y - 0.5f) * 2f * orthographicSize, p.z)
                : new Vector3((p.x - 0.5f) * 2f * f * aspect * p.z, (p.y - 0.5f) * 2f * f * p.z, p.z);
            return transform.position + transform.rotation * local;
        }
        public Ray ViewportPointToRay(Vector3 p)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(p.x, p.y, 0f)), transform.forward);
            Vector3 far = ViewportToWorldPoint(new Vector3(p.x, p.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
        /// <summary>Renders nothing: the target is cleared to the background colour when the camera clears to a colour.</summary>
        public void Render()
        {
            RenderTexture t = targetTexture;
            if (t == null || (clearFlags != CameraClearFlags.SolidColor && clearFlags != CameraClearFlags.Skybox)) return;
            Color32 c = backgroundColor;
            for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = c;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static bool fog { get; set; }
    }

    // ---------- particles ----------
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = (GradientColorKey[])colorKeys.Clone(); this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone(); }
        public Color Evaluate(float time)
        {
            Color c = EvalColor(time);
            c.a = EvalAlpha(time);
            return c;
        }
        private Color EvalColor(float t)
        {
            if (colorKeys == null || colorKeys.Length == 0) return Color.white;
            if (t <= colorKeys[0].time) return colorKeys[0].color;
            for (int i = 1; i < colorKeys.Length; i++)
                if (t <= colorKeys[i].time)
                {
                    float k = Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t);
                    return Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, k);
                }
            return colorKeys[colorKeys.Length - 1].color;
        }
        private float EvalAlpha(float t)
        {
            if (alphaKeys == null || alphaKeys.Length == 0) return 1f;
            if (t <= alphaKeys[0].time) return alphaKeys[0].alpha;
            for (int i = 1; i < alphaKeys.Length; i++)
                if (t <= alphaKeys[i].time)
                {
                    return Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t));
                }
            return alphaKeys[alphaKeys.Length - 1].alpha;
        }
    }
    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public class ParticleSystemData
    {
        public bool playing, emitting;
        public int particleCount, maxParticles = 1000;
        public float duration = 5f, gravityModifier, rateOverTime = 10f, rateOverDistance;
        public bool loop = true;
        public ParticleSystem.MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        public ParticleSystem.MinMaxGradient startColor = Color.white, colorOverLifetimeColor = Color.white;
        public ParticleSystemSimulationSpace simulationSpace;
        public bool emissionEnabled = true, shapeEnabled = true, colorEnabled, sizeBySpeedEnabled, noiseEnabled;
        public float shapeRadius = 1f, noiseFrequency = 0.5f;
        public ParticleSystem.MinMaxCurve noiseStrength = 1f;
    }

    public class ParticleSystem : Component
    {
        internal ParticleSystemData d = new ParticleSystemData();

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public ParticleSystemGradientMode mode;
            public MinMaxGradient(Color color) { this.color = colorMin = colorMax = color; gradient = gradientMin = gradientMax = null; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) { color = max; colorMin = min; colorMax = max; gradient = gradientMin = gradientMax = null; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) { color = colorMin = colorMax = Color.white; this.gradient = gradient; gradientMin = gradientMax = null; mode = ParticleSystemGradientMode.Gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            internal ParticleSystemData d;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            /// <summary>
            /// Only the constant is kept, so a two-constant range collapses to its max. Unity keeps
            /// the full curve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value.constant; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystemData d;
            public bool enabled { get => d.emissionEnabled; set => d.emissionEnabled = value; }
            /// <summary>
            /// Only the constant is kept, as with gravityModifier; Unity keeps the curve or range
            /// as given.
            /// </summary>
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value.constant; }
            public MinMaxCurve rateOverDistance { get => d.rateOverDistance; set => d.rateOverDistance = value.constant; }
        }
        public struct ShapeModule
        {
            internal ParticleSystemData d;
            public bool enabled { get => d.shapeEnabled; set => d.shapeEnabled = value; }
            public float radius { get => d.shapeRadius; set => d.shapeRadius = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystemData d;
            public bool enabled { get => d.colorEnabled; set => d.colorEnabled = value; }
            public MinMaxGradient color { get => d.colorOverLifetimeColor; set => d.colorOverLifetimeColor = value; }
        }
        public struct SizeBySpeedModule
        {
            internal ParticleSystemData d;
            public bool enabled { get => d.sizeBySpeedEnabled; set => d.sizeBySpeedEnabled = value; }
        }
        public struct NoiseModule
        {
            internal ParticleSystemData d;
            public bool enabled { get => d.noiseEnabled; set => d.noiseEnabled = value; }
            public MinMaxCurve strength { get => d.noiseStrength; set => d.noiseStrength = value; }
            public float frequency { get => d.noiseFrequency; set => d.noiseFrequency = value; }
        }

        public MainModule main => new MainModule { d = d };
        public EmissionModule emission => new EmissionModule { d = d };
        public ShapeModule shape => new ShapeModule { d = d };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = d };
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule { d = d };
        public NoiseModule noise => new NoiseModule { d = d };

        public bool isPlaying => d.playing;
        public int particleCount => d.particleCount;
        public void Play() => Play(true);
        /// <summary>
        /// Nothing is simulated or emitted in this stub, so particleCount stays at whatever was
        /// set. In Unity, playing spawns particles and counts them.
        /// </summary>
        public void Play(bool withChildren) { foreach (ParticleSystem p in Systems(withChildren)) { p.d.playing = true; p.d.emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Systems(withChildren))
            {
                p.d.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.d.particleCount = 0; p.d.playing = false; }
                else p.d.playing = p.d.particleCount > 0;
            }
        }
        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Systems(withChildren)) p.d.particleCount = 0; }
        private List<ParticleSystem> Systems(bool withChildren)
        {
            var l = new List<ParticleSystem> { this };
            if (withChildren && m_gameObject != null)
                foreach (ParticleSystem p in m_gameObject.GetComponentsInChildren<ParticleSystem>(true)) if (p != this) l.Add(p);
            return l;
        }
    }
    public class ParticleSystemRenderer : Renderer { }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    // ---------- animation ----------
    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    [Serializable]
    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class HumanTrait
    {
        private static string[] s_muscles;
        /// <summary>The humanoid's muscle names, as the engine names them: body, head, legs, arms, then fingers.</summary>
        public static string[] MuscleName
        {
            get
            {
                if (s_muscles != null) return s_muscles;
                var l = new List<string>();
                foreach (string part in new[] { "Spine", "Chest", "UpperChest" })
                    foreach (string a in new[] { "Front-Back", "Left-Right", "Twist Left-Right" }) l.Add(part + " " + a);
                l.AddRange(new[] { "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right",
                    "Head Nod Down-Up", "Head Tilt Left-Right", "Head Turn Left-Right",
                    "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out", "Jaw Close", "Jaw Left-Right" });
                foreach (string side in new[] { "Left", "Right" })
                    l.AddRange(new[] { side + " Upper Leg Front-Back", side + " Upper Leg In-Out", side + " Upper Leg Twist In-Out",
                        side + " Lower Leg Stretch", side + " Lower Leg Twist In-Out", side + " Foot Up-Down", side + " Foot Twist In-Out", side + " Toes Up-Down" });
                foreach (string side in new[] { "Left", "Right" })
                    l.AddRange(new[] { side + " Shoulder Down-Up", side + " Shoulder Front-Back", side + " Arm Down-Up", side + " Arm Front-Back",
                        side + " Arm Twist In-Out", side + " Forearm Stretch", side + " Forearm Twist In-Out", side + " Hand Down-Up", side + " Hand In-Out" });
                foreach (string side in new[] { "Left", "Right" })
                    foreach (string finger in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                        l.AddRange(new[] { side + "Hand." + finger + ".1 Stretched", side + "Hand." + finger + ".Spread",
                            side + "Hand." + finger + ".2 Stretched", side + "Hand." + finger + ".3 Stretched" });
                return s_muscles = l.ToArray();
            }
        }
        public static int MuscleCount => MuscleName.Length;
    }

    /// <summary>Reads and writes a humanoid's pose: the body root's place and the muscle values, kept per animator root.</summary>
    public sealed class HumanPoseHandler : IDisposable
    {
        private static readonly Dictionary<Transform, float[]> s_muscles = new Dictionary<Transform, float[]>();
        private readonly Avatar m_avatar;
        private readonly Transform m_root;
        /// <summary>
        /// The avatar is stored but never read in this stub; Unity uses the avatar's bone mapping
        /// to read and write the pose.
        /// </summary>
        public HumanPoseHandler(Avatar avatar, Transform root) { m_avatar = avatar; m_root = root; }
        public void GetHumanPose(ref HumanPose humanPose)
        {
            if (!s_muscles.TryGetValue(m_root, out float[] m)) s_muscles[m_root] = m = new float[HumanTrait.MuscleCount];
            if (humanPose.muscles == null || humanPose.muscles.Length != m.Length) humanPose.muscles = new float[m.Length];
            Array.Copy(m, humanPose.muscles, m.Length);
            // In this stub the body always comes back one unit above the root with no rotation;
            // Unity computes the body's position and rotation from the current bones.
            humanPose.bodyPosition = m_root.InverseTransformPoint(m_root.position) + Vector3.up;
            humanPose.bodyRotation = Quaternion.identity;
        }
        /// <summary>
        /// This stub only stores the muscle values for the next GetHumanPose on the same root, and
        /// no transform moves; in Unity the pose is applied to the bones.
        /// </summary>
        public void SetHumanPose(ref HumanPose humanPose)
        {
            if (!s_muscles.TryGetValue(m_root, out float[] m)) s_muscles[m_root] = m = new float[HumanTrait.MuscleCount];
            if (humanPose.muscles != null) Array.Copy(humanPose.muscles, m, Math.Min(m.Length, humanPose.muscles.Length));
        }
        public void Dispose() { }
        // Each frame the animators write their own pose (here: the rest pose) before anything else sets one.
        internal static void Animate() => s_muscles.Clear();
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar != null && avatar.isHuman;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = 5381;
                foreach (char c in name ?? "") h = h * 33 ^ c;
                return h;
            }
        }
        /// <summary>
        /// Parameters are only stored in this stub, with no state machine or transitions reading
        /// them. Any name can be set, while Unity warns about parameters the controller does not
        /// define.
        /// </summary>
        public void SetFloat(string name, float value) => m_params[StringToHash(name)] = value;
        public float GetFloat(string name) => m_params.TryGetValue(StringToHash(name), out object v) && v is float f ? f : 0f;
        public void SetBool(string name, bool value) => m_params[StringToHash(name)] = value;
        public bool GetBool(string name) => m_params.TryGetValue(StringToHash(name), out object v) && v is bool b && b;

        /// <summary>The bone transform: the child named after the bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string n = humanBoneId.ToString();
            foreach (Transform c in GetComponentsInChildren<Transform>(true)) if (c.name == n) return c;
            return null;
        }
    }

    // ---------- audio ----------
    public sealed class AudioClip : Object
    {
        private float[] m_data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        /// <summary>Fills the clip's samples by calling the reader from position 0, in chunks.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            AudioClip clip = Create(name, lengthSamples, channels, frequency, stream);
            pcmsetpositioncallback?.Invoke(0);
            if (pcmreadercallback != null)
                for (int at = 0; at < clip.m_data.Length; at += 4096)
                {
                    var chunk = new float[Math.Min(4096, clip.m_data.Length - at)];
                    pcmreadercallback(chunk);
                    Array.Copy(chunk, 0, clip.m_data, at, chunk.Length);
                }
            return clip;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            int n = Math.Min(data.Length, m_data.Length - offsetSamples * channels);
            if (n > 0) Array.Copy(data, 0, m_data, offsetSamples * channels, n);
            // Always true in this stub; Unity returns false when the data cannot be written, for
            // example to a streamed clip.
            return true;
        }
    }

    /// <summary>Plays silently: keeps its clip, settings and a play clock.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        private float m_startedAt = -1f;
        private bool m_playing;
        public bool isPlaying
        {
            get
            {
                if (!m_playing) return false;
                if (loop || clip == null) return m_playing;
                if (Time.time - m_startedAt >= clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f)) m_playing = false;
                return m_playing;
            }
        }
        public float time { get => m_playing ? Time.time - m_startedAt : 0f; set => m_startedAt = Time.time - value; }
        // Each sound started, for the host to tell what is heard.
        public static event Action<AudioSource> Started;
        public void Play() { m_playing = true; m_startedAt = Time.time; Started?.Invoke(this); }
        public void PlayDelayed(float delay) { m_playing = true; m_startedAt = Time.time + delay; Started?.Invoke(this); }
        public void Stop() { m_playing = false; }
    }
    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
