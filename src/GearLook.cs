using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// What a bird wears: the shield, the talon or the leaf and the cord they hang
/// on, fitted to the bird's flying and landed models from hangs.txt. The gear's
/// renderers join the bird's LOD0.
/// </summary>
internal sealed class GearLook : MonoBehaviour
{
    internal const string HolderName = "Birdheim_Worn";
    public const string Prefix = "Birdheim.gear.";

    /// The scale of the native model the gear was fitted on.
    private const float ModelScale = 0.75f;

    /// The charms' names, in the order <see cref="IndexOf"/> gives.
    private static readonly string[] s_charms = { "buckler", "talon", "leaf" };
    private const int Charms = 3;

    /// Where the flight model sits in its own coordinates, for drawing it at
    /// the place it moves to when the flight starts.
    private static readonly Vector3 s_flyingAt = new(0f, 0.529f, 0.115f);

    private static readonly Dictionary<string, Fit> s_fits = new();
    private static readonly Mesh[] s_charmMeshes = new Mesh[Charms];
    private static Material s_material;
    private static Texture2D s_texture;
    private static bool s_tried;

    private ZNetView m_nview;
    private RandomFlyingBird m_bird;
    private LODGroup m_lod;
    private readonly List<GameObject> m_holders = new();
    private readonly List<GameObject[]> m_charmParts = new();
    private readonly List<Renderer> m_renderers = new();
    private float m_readTimer;
    private int m_shown = -1;

    private sealed class Fit
    {
        public Vector3 At;
        public float Pitch, Scale;
        public Mesh Cord;
        public readonly Vector3[] Origin = new Vector3[Charms];
        public readonly Quaternion[] Turn = new Quaternion[Charms];
    }

    private static int IndexOf(GearKind kind) => kind switch
    {
        GearKind.Shield => 0,
        GearKind.Talon => 1,
        GearKind.Leaf => 2,
        _ => -1
    };

    /// <summary>Loads the charms, the hangs and the material once the crow has
    /// its model to borrow the shader of.</summary>
    private static bool Ready()
    {
        if (s_material != null) return true;
        if (s_tried || ZNetScene.instance == null) return false;
        s_tried = true;

        for (var i = 0; i < Charms; i++)
            s_charmMeshes[i] = Sparrow.LoadMesh("charm_" + s_charms[i] + ".bin", "Birdheim_charm_" + s_charms[i], Prefix);
        if (!ReadHangs())
        {
            BirdheimPlugin.Log.LogWarning("gear: hangs.txt is missing or unreadable: no gear drawn on the birds");
            return false;
        }
        foreach (var entry in s_fits)
            entry.Value.Cord = Sparrow.LoadMesh("cord_" + entry.Key + ".bin", "Birdheim_cord_" + entry.Key, Prefix);
        s_texture = Sparrow.LoadTexture("gear.rgba", false, Prefix);

        var crow = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Crow") : null;
        var bird = crow != null ? crow.GetComponent<RandomFlyingBird>() : null;
        var renderer = bird != null && bird.m_landedModel != null
            ? bird.m_landedModel.GetComponentInChildren<Renderer>(true) : null;
        if (renderer == null || s_texture == null || Array.Exists(s_charmMeshes, m => m == null))
        {
            BirdheimPlugin.Log.LogWarning("gear: the charms' models or the crow's material are missing: no gear drawn");
            return false;
        }
        s_material = new Material(renderer.sharedMaterial)
        {
            name = "Birdheim_Gear",
            mainTexture = s_texture
        };
        if (s_material.HasProperty("_BumpMap"))
            s_material.SetTexture("_BumpMap", Sparrow.FlatNormals());
        return true;
    }

    /// <summary>Reads hangs.txt: per species and pose the anchor, then one
    /// transform per charm.</summary>
    private static bool ReadHangs()
    {
        s_fits.Clear();
        using var stream = Sparrow.Resource("hangs.txt", Prefix);
        if (stream == null) return false;
        using var reader = new StreamReader(stream);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            var fields = line.Split(' ');
            float N(int i) => float.Parse(fields[i], CultureInfo.InvariantCulture);
            if (fields[0] == "anchor" && fields.Length >= 7)
                s_fits[fields[1]] = new Fit
                {
                    At = new Vector3(N(2), N(3), N(4)),
                    Pitch = N(5), Scale = N(6)
                };
            else if (fields[0] == "hang" && fields.Length >= 12 && s_fits.TryGetValue(fields[1], out var fit))
            {
                var charm = Array.IndexOf(s_charms, fields[2]);
                if (charm < 0) continue;
                fit.Origin[charm] = new Vector3(N(3), N(4), N(5));
                // The charm's turn, given as its up and forward directions.
                var up = new Vector3(N(6), N(7), N(8));
                var forward = new Vector3(N(9), N(10), N(11));
                fit.Turn[charm] = Quaternion.LookRotation(forward, up);
            }
        }
        return s_fits.Count == 4;
    }

    public static void Unload()
    {
        foreach (var look in FindObjectsByType<GearLook>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            look.Remove();
            DestroyImmediate(look);
        }
        foreach (var transform in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (transform != null && transform.name.StartsWith(HolderName, StringComparison.Ordinal))
                DestroyImmediate(transform.gameObject);
        if (s_material != null) Destroy(s_material);
        if (s_texture != null) Destroy(s_texture);
        foreach (var mesh in s_charmMeshes)
            if (mesh != null) Destroy(mesh);
        foreach (var fit in s_fits.Values)
            if (fit.Cord != null) Destroy(fit.Cord);
        Array.Clear(s_charmMeshes, 0, Charms);
        s_fits.Clear();
        s_material = null;
        s_texture = null;
        s_tried = false;
    }

    /// <summary>The charm of <paramref name="kind"/>: its mesh and the shared
    /// material, or none for a kind without a charm or a charm that failed to
    /// load.</summary>
    public static bool Charm(GearKind kind, out Mesh mesh, out Material material)
    {
        mesh = null;
        material = null;
        var index = IndexOf(kind);
        if (index < 0 || !Ready()) return false;
        mesh = s_charmMeshes[index];
        material = s_material;
        return mesh != null;
    }

    /// <summary>Gives a bird its gear. Idempotent; does nothing while the kit
    /// cannot be drawn.</summary>
    public static void Attach(GameObject bird)
    {
        if (bird == null || bird.GetComponent<GearLook>() != null || bird.GetComponent<RandomFlyingBird>() == null)
            return;
        if (!Ready()) return;
        bird.AddComponent<GearLook>();
    }

    public static void Refresh()
    {
        foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
        {
            if (updater is not RandomFlyingBird bird || bird.m_nview == null || !bird.m_nview.IsValid()) continue;
            if (bird.m_nview.GetZDO().GetLong("Birdheim_owner", 0) == 0) continue;
            Attach(bird.gameObject);
        }
    }

    private static Fit FitFor(bool sparrow, bool flying)
        => s_fits[(sparrow ? "sparrow" : "crow") + (flying ? "_flying" : "_sitting")];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bird = GetComponent<RandomFlyingBird>();
        if (m_bird == null || !Ready()) { enabled = false; return; }
        var sparrow = Species.Of(gameObject) == Species.Sparrow;

        // The flying model is fitted where the flight puts it, the landed
        // model at its own origin.
        if (m_bird.m_flyingModel != null)
            Build(m_bird.m_flyingModel.transform, FitFor(sparrow, true), s_flyingAt);
        if (!m_bird.m_singleModel && m_bird.m_landedModel != null)
            Build(m_bird.m_landedModel.transform, FitFor(sparrow, false), Vector3.zero);

        // The gear's renderers join LOD0.
        m_lod = GetComponent<LODGroup>();
        if (m_lod != null)
        {
            var lods = m_lod.GetLODs();
            if (lods.Length > 0)
            {
                var add = new List<Renderer>(lods[0].renderers);
                add.AddRange(m_renderers);
                lods[0].renderers = add.ToArray();
                m_lod.SetLODs(lods);
            }
        }
        Show(0);
    }

    /// <summary>Holder for the cord and every charm under <paramref name="model"/>;
    /// <paramref name="modelAt"/> is where the model itself is put.</summary>
    private void Build(Transform model, Fit fit, Vector3 modelAt)
    {
        var holder = MakeHolder(model, fit, modelAt, HolderName);
        var charmParts = new GameObject[Charms];

        Part(holder.transform, "cord", fit.Cord, Vector3.zero, Quaternion.identity);
        for (var i = 0; i < Charms; i++)
            charmParts[i] = Part(holder.transform, s_charms[i], s_charmMeshes[i], fit.Origin[i], fit.Turn[i]);
        m_holders.Add(holder);
        m_charmParts.Add(charmParts);
    }

    /// <summary>An inactive holder under <paramref name="model"/>, placed by
    /// the fit with the model's scale taken back out. <paramref name="modelAt"/>
    /// is where the model itself is put.</summary>
    private static GameObject MakeHolder(Transform model, Fit fit, Vector3 modelAt, string name)
    {
        var holder = new GameObject(name);
        holder.SetActive(false);
        var renderer = model.GetComponentInChildren<Renderer>(true);
        holder.layer = renderer != null ? renderer.gameObject.layer : 0;
        holder.transform.SetParent(model, false);
        var flip = Quaternion.Euler(0f, 180f, 0f);
        holder.transform.localPosition = flip * (fit.At - modelAt) / ModelScale;
        holder.transform.localRotation = flip * Quaternion.Euler(fit.Pitch, 0f, 0f);
        holder.transform.localScale = Vector3.one * (fit.Scale / ModelScale);
        return holder;
    }

    /// <summary>One part of the bird's gear: its mesh in its place under the
    /// holder, with the shared material.</summary>
    private GameObject Part(Transform holder, string name, Mesh mesh, Vector3 at, Quaternion turn)
    {
        var part = new GameObject("Birdheim_Worn_" + name) { layer = holder.gameObject.layer };
        part.transform.SetParent(holder, false);
        part.transform.localPosition = at;
        part.transform.localRotation = turn;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = s_material;
        m_renderers.Add(renderer);
        return part;
    }

    private void Update()
    {
        m_readTimer -= Time.deltaTime;
        if (m_readTimer > 0f) return;
        m_readTimer = 0.5f;

        if (m_nview == null || !m_nview.IsValid()) return;
        var zdo = m_nview.GetZDO();
        if (zdo.GetLong("Birdheim_owner", 0) == 0)
        {
            Destroy(this);
            return;
        }
        Show(zdo.GetInt("Birdheim_gear", 0));
    }

    /// <summary>Turns on the charm the bird is set to wear on every model, or
    /// hides the holders when the kind has none.</summary>
    private void Show(int kind)
    {
        if (kind == m_shown) return;
        m_shown = kind;
        var index = IndexOf((GearKind)kind);
        for (var i = 0; i < m_holders.Count; i++)
        {
            if (m_holders[i] != null) m_holders[i].SetActive(index >= 0);
            for (var c = 0; c < Charms; c++)
                if (m_charmParts[i][c] != null) m_charmParts[i][c].SetActive(c == index);
        }
    }

    private void OnDestroy() => Remove();

    private void Remove()
    {
        if (m_lod != null)
        {
            var lods = m_lod.GetLODs();
            if (lods.Length > 0)
            {
                var left = new List<Renderer>(lods[0].renderers);
                left.RemoveAll(r => r == null || m_renderers.Contains(r));
                lods[0].renderers = left.ToArray();
                m_lod.SetLODs(lods);
            }
            m_lod = null;
        }
        foreach (var holder in m_holders)
            if (holder != null) Destroy(holder);
        m_holders.Clear();
        m_charmParts.Clear();
        m_renderers.Clear();
    }

    /// <summary>Gives a resting bird its gear: a holder on the landed model in the sitting pose's fit, with the cord and
    /// the charm of <paramref name="kind"/>. <paramref name="species"/> is the species' prefab name. Returns the holder,
    /// active; Null while the kit could not load or the kind has no charm.</summary>
    public static GameObject AddResting(Transform landedModel, string species, GearKind kind)
    {
        var index = IndexOf(kind);
        if (landedModel == null || index < 0 || !Ready()) return null;
        var fit = FitFor(species == Species.Sparrow.Prefab, false);

        var holder = MakeHolder(landedModel, fit, Vector3.zero, "Birdheim_WornResting");
        foreach (var (mesh, at, turn) in new[]
        {
            (fit.Cord, Vector3.zero, Quaternion.identity),
            (s_charmMeshes[index], fit.Origin[index], fit.Turn[index])
        })
        {
            var part = new GameObject("Birdheim_WornResting_part") { layer = holder.layer };
            part.transform.SetParent(holder.transform, false);
            part.transform.localPosition = at;
            part.transform.localRotation = turn;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = s_material;
        }
        holder.SetActive(true);
        return holder;
    }
}
