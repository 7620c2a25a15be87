/*
 * Shows a chest mesh on owned birds that carry cargo. Attach or Refresh adds a CargoLook to a
 * bird. Its Awake builds one hidden holder per bird model through Part and Place, each with a
 * Fit's mesh and a material copied from the crow prefab, and adds their renderers to the bird's
 * first LOD. Update then reads the bird's ZDO twice a second, toggles the holders through Show,
 * and removes the look once the owner field drops to zero. Ready loads the meshes, textures and
 * materials into static fields once, and Unload destroys every look, every holder found by name
 * and those assets, so that Ready can load again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Birdheim
{
    /// <summary>
    /// Puts the chest on the back of every owned bird, flying or sitting, by
    /// hanging one extra mesh below its own model.
    /// The bird's own material is copied with the chest's texture on it.
    /// It watches what the owner has written into the bird's ZDO and shows
    /// the chest while the bird carries cargo.
    /// </summary>
    internal sealed class CargoLook : MonoBehaviour
    {
        /// <summary>Both parts answer to the one name that unloading sweeps up.</summary>
        private const string HolderName = "Birdheim_Cargo";
        /// <summary>
        /// Place divides offsets and scales by this; for example, a fit scale of 0.85 becomes a
        /// local scale of 0.85 / 0.75 ≈ 1.133.
        /// </summary>
        private const float ModelScale = 0.75f;

        // Anchors in the model's own coordinates.
        private struct Anchor
        {
            /// <summary>
            /// Offset in the model's frame; Place subtracts the model's pivot from it before
            /// turning and scaling.
            /// </summary>
            public Vector3 At;
            /// <summary>
            /// Degrees about the X axis, combined with the half turn about Y in Place.
            /// </summary>
            public float Pitch;
            /// <summary>
            /// Chest scale before Place divides it by ModelScale.
            /// </summary>
            public float Scale;

            public Anchor(float x, float y, float z, float pitch, float scale)
            {
                this.At = new Vector3(x, y, z);
                this.Pitch = pitch;
                this.Scale = scale;
            }
        }

        /// <summary>One mesh per pose and kind: the fit depends on the bird's own pose.</summary>
        private sealed class Fit
        {
            public Anchor Anchor;
            /// <summary>
            /// Suffix for the mesh file and the mesh name; Ready builds both from it.
            /// </summary>
            public readonly string File;
            /// <summary>
            /// Chooses the sparrow material over the crow one in Part and AddResting.
            /// </summary>
            public readonly bool Sparrow;
            public readonly bool Flying;
            /// <summary>
            /// Filled by Ready and destroyed and cleared by Unload; it is shared by every bird that
            /// uses this fit.
            /// </summary>
            public Mesh Mesh;

            public Fit(string file, bool sparrow, bool flying, Anchor anchor)
            {
                this.File = file;
                this.Sparrow = sparrow;
                this.Flying = flying;
                this.Anchor = anchor;
            }
        }

        private static readonly Fit s_crowFlying = new Fit("", false, true, new Anchor(0.000f, 0.603f, -0.165f, -3f, 1.00f));
        private static readonly Fit s_crowSitting = new Fit("_sit", false, false, new Anchor(0.000f, 0.527f, -0.065f, -44f, 1.00f));
        private static readonly Fit s_sparrowFlying = new Fit("_sparrow", true, true, new Anchor(0.000f, 0.608f, -0.120f, -8f, 0.85f));
        private static readonly Fit s_sparrowSitting = new Fit("_sparrow_sit", true, false, new Anchor(0.000f, 0.365f, -0.075f, -29f, 0.85f));
        /// <summary>
        /// Ready loads a mesh into each of these fits and Unload destroys each, so all CargoLook
        /// instances share the same meshes.
        /// </summary>
        private static readonly Fit[] s_fits = new[]
            { s_crowFlying, s_crowSitting, s_sparrowFlying, s_sparrowSitting };

        /// <summary>Where the flying bird model's own pivot is: the anchor lives in model-local space.</summary>
        private static readonly Vector3 s_flyingAt = new Vector3(0f, 0.529f, 0.115f);

        /// <summary>
        /// Both materials are set only at the end of a full successful load, so together they serve
        /// as Ready's success marker.
        /// </summary>
        private static Material s_crowMaterial;
        private static Material s_sparrowMaterial;
        private static Texture2D s_crowTexture;
        private static Texture2D s_sparrowTexture;
        /// <summary>
        /// Set on the first attempt so that a failed load is not retried on every call; Unload
        /// clears it.
        /// </summary>
        private static bool s_tried;

        /// <summary>
        /// Holders built in Awake, owned by this component and destroyed in Remove.
        /// </summary>
        private readonly List<GameObject> m_parts = new List<GameObject>();
        /// <summary>
        /// Renderers of those holders, kept so that Remove can take exactly these out of the LOD
        /// group.
        /// </summary>
        private readonly List<Renderer> m_renderers = new List<Renderer>();
        private ZNetView m_nview;
        private RandomFlyingBird m_bird;
        private LODGroup m_lod;
        /// <summary>
        /// -1 means nothing shown yet, so the first Show always applies; 0 means hidden and 1 means
        /// shown.
        /// </summary>
        private int m_shown = -1;
        /// <summary>
        /// Starts at zero, so the first Update reads the ZDO at once.
        /// </summary>
        private float m_readTimer;

        /// <summary>
        /// Loads and checks the meshes once. A game that will not take them
        /// shows no chest on the birds.
        /// </summary>
        private static bool Ready()
        {
            // Fast path: everything was loaded before.
            if (s_crowMaterial != null && s_sparrowMaterial != null)
            {
                return true;
            }
            if (s_tried)
            {
                return false;
            }
            s_tried = true;
            foreach (Fit fit in s_fits)
            {
                // The file and mesh names come from the fit's suffix; for example, "_sit" gives
                // cargo_one_sit.bin and Birdheim_cargo_one_sit.
                fit.Mesh = Sparrow.LoadMesh("cargo_one" + fit.File + ".bin",
                    "Birdheim_cargo_one" + fit.File, "Birdheim.cargo.");
            }
            s_crowTexture = Sparrow.LoadTexture("cargo.rgba", false, "Birdheim.cargo.");
            s_sparrowTexture = Sparrow.LoadTexture("cargo_sparrow.rgba", false, "Birdheim.cargo.");
            // The crow prefab is looked up through ZNetScene, so a call made before the scene
            // exists fails, and with s_tried set it stays failed until Unload.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Crow") : null;
            RandomFlyingBird proto = prefab != null ? prefab.GetComponent<RandomFlyingBird>() : null;
            Renderer crow = proto != null && proto.m_landedModel != null
                ? proto.m_landedModel.GetComponentInChildren<Renderer>(true) : null;
            // Every mesh, both textures and the crow renderer must exist; otherwise no material is
            // made and both stay null.
            if (crow == null || s_crowTexture == null || s_sparrowTexture == null || Array.Exists(s_fits, fit => fit.Mesh == null))
            {
                BirdheimPlugin.Log.LogWarning("cargo: the chest's model or the crow's material is missing: no chest on the birds");
                return false;
            }
            // Both materials copy the crow's landed material; only the texture differs between
            // them.
            s_crowMaterial = MakeMaterial(crow.sharedMaterial, s_crowTexture, HolderName);
            s_sparrowMaterial = MakeMaterial(crow.sharedMaterial, s_sparrowTexture, "Birdheim_CargoSparrow");
            return true;
        }

        private static Material MakeMaterial(Material bird, Texture2D texture, string name)
        {
            // A new Material is built from the bird's shared one, so the bird's own material is
            // not changed.
            Material copy = new Material(bird) { name = name, mainTexture = texture };
            // Where the shader has a normal map slot, it gets Sparrow.FlatNormals in place of the
            // normal map copied from the bird.
            if (copy.HasProperty("_BumpMap"))
            {
                copy.SetTexture("_BumpMap", Sparrow.FlatNormals());
            }
            return copy;
        }

        public static void Unload()
        {
            // DestroyImmediate runs OnDestroy at once, which calls Remove a second time; that call
            // finds the lists empty and m_lod null, so it does nothing.
            foreach (CargoLook look in UnityEngine.Object.FindObjectsByType<CargoLook>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                look.Remove();
                UnityEngine.Object.DestroyImmediate(look);
            }
            // Remove only queues its parts for destruction, and AddResting holders belong to no
            // CargoLook, so every object whose name starts with HolderName is destroyed here at
            // once, both Birdheim_Cargo and Birdheim_CargoResting.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (t != null && t.name.StartsWith(HolderName, StringComparison.Ordinal))
                {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            foreach (UnityEngine.Object asset in new UnityEngine.Object[] { s_crowMaterial, s_sparrowMaterial, s_crowTexture, s_sparrowTexture })
            {
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
            }
            foreach (Fit fit in s_fits)
            {
                if (fit.Mesh != null)
                {
                    UnityEngine.Object.Destroy(fit.Mesh);
                }
                fit.Mesh = null;
            }
            s_sparrowMaterial = null;
            s_crowMaterial = null;
            s_sparrowTexture = null;
            s_crowTexture = null;
            // With s_tried cleared, the next Ready loads everything again.
            s_tried = false;
        }

        public static void Attach(GameObject bird)
        {
            // Skips birds that already carry the look or have no RandomFlyingBird, and does
            // nothing when Ready fails; AddComponent then runs Awake.
            if (bird == null || bird.GetComponent<CargoLook>() != null
                || bird.GetComponent<RandomFlyingBird>() == null || !Ready())
            {
                return;
            }
            bird.AddComponent<CargoLook>();
        }

        /// <summary>Attaches the look to every owned bird that does not have it yet.</summary>
        public static void Refresh()
        {
            foreach (IMonoUpdater updater in RandomFlyingBird.Instances)
            {
                // Only birds with a valid network view and a non-zero owner in their ZDO get the
                // look; Update takes it off again once that owner reads zero.
                if (updater is RandomFlyingBird bird && bird.m_nview != null && bird.m_nview.IsValid()
                    && bird.m_nview.GetZDO().GetLong("Birdheim_owner", 0L) != 0L)
                {
                    Attach(bird.gameObject);
                }
            }
        }

        private void Awake()
        {
            // m_nview may be null; Update checks it before every read.
            this.m_nview = this.GetComponent<ZNetView>();
            this.m_bird = this.GetComponent<RandomFlyingBird>();
            // A disabled component gets no Update, so a bird without assets keeps an idle look
            // with no parts.
            if (this.m_bird == null || !Ready())
            {
                this.enabled = false;
                return;
            }
            // Any species other than Sparrow uses the crow fits.
            bool sparrow = Species.Of(this.gameObject) == Species.Sparrow;
            // The chest goes on the flying model and, unless the bird has a
            // single model, on the landed model too.
            if (this.m_bird.m_flyingModel != null)
            {
                Fit fit = sparrow ? s_sparrowFlying : s_crowFlying;
                // The flying model's pivot offset is subtracted, while the landed model uses its
                // anchor as it stands.
                this.m_parts.Add(this.Part(this.m_bird.m_flyingModel.transform, fit, s_flyingAt));
            }
            if (!this.m_bird.m_singleModel && this.m_bird.m_landedModel != null)
            {
                this.m_parts.Add(this.Part(this.m_bird.m_landedModel.transform,
                    sparrow ? s_sparrowSitting : s_crowSitting, Vector3.zero));
            }
            this.m_lod = this.GetComponent<LODGroup>();
            if (this.m_lod != null)
            {
                // The chest joins the bird's first LOD, so it disappears with the bird.
                LOD[] lods = this.m_lod.GetLODs();
                if (lods.Length > 0)
                {
                    List<Renderer> first = new List<Renderer>(lods[0].renderers);
                    first.AddRange(this.m_renderers);
                    // GetLODs hands back an array whose change takes effect only when it is
                    // written back through SetLODs.
                    lods[0].renderers = first.ToArray();
                    this.m_lod.SetLODs(lods);
                }
            }
            // Hides the parts and sets m_shown to 0, so Update changes them only when the cargo
            // count crosses zero.
            this.Show(0);
        }

        /// <summary>
        /// One part: a holder under the model's transform, the bird's own
        /// material on the chest's mesh, anchored in the model's frame.
        /// </summary>
        private GameObject Part(Transform model, Fit fit, Vector3 modelAt)
        {
            // The holder is made inactive before parenting, so it stays hidden until Show turns it
            // on.
            GameObject holder = new GameObject(HolderName);
            holder.SetActive(false);
            Renderer modelRenderer = model.GetComponentInChildren<Renderer>(true);
            // Takes the layer of the model's renderer so the chest is drawn and culled with the
            // bird; with no renderer it uses layer 0.
            holder.layer = modelRenderer != null ? modelRenderer.gameObject.layer : 0;
            // With worldPositionStays false, the local values that Place writes next are in the
            // model's frame.
            holder.transform.SetParent(model, false);
            Place(holder.transform, fit.Anchor, modelAt);
            holder.AddComponent<MeshFilter>().sharedMesh = fit.Mesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = fit.Sparrow ? s_sparrowMaterial : s_crowMaterial;
            // Recorded so that Awake can add it to the LOD group and Remove can take it out again.
            this.m_renderers.Add(renderer);
            return holder;
        }

        /// <summary>
        /// Holder local transform, written in the model's own frame, turned
        /// half around and scaled against the model's scale.
        /// </summary>
        private static void Place(Transform holder, Anchor anchor, Vector3 modelAt)
        {
            // Example for the crow's flying fit: At (0, 0.603, -0.165) minus s_flyingAt (0, 0.529,
            // 0.115) is (0, 0.074, -0.28). The half turn about Y negates x and z to (0, 0.074,
            // 0.28), and dividing by 0.75 gives about (0, 0.099, 0.373). The scale 1.00 becomes
            // about 1.333.
            Quaternion flip = Quaternion.Euler(0f, 180f, 0f);
            holder.localPosition = flip * (anchor.At - modelAt) / ModelScale;
            holder.localRotation = flip * Quaternion.Euler(anchor.Pitch, 0f, 0f);
            holder.localScale = Vector3.one * (anchor.Scale / ModelScale);
        }

        private void Update()
        {
            // Reads the ZDO every 0.5 seconds rather than every frame.
            this.m_readTimer -= Time.deltaTime;
            if (this.m_readTimer > 0f)
            {
                return;
            }
            this.m_readTimer = 0.5f;
            if (this.m_nview == null || !this.m_nview.IsValid())
            {
                return;
            }
            ZDO zdo = this.m_nview.GetZDO();
            if (zdo.GetLong("Birdheim_owner", 0L) == 0L)
            {
                // The bird has no owner any more.
                UnityEngine.Object.Destroy(this);
                return;
            }
            // Only whether the count is above zero matters; see Show.
            this.Show(zdo.GetInt("Birdheim_cargo", 0));
        }

        private void Show(int count)
        {
            // Any positive count shows the chest and zero or less hides it; for example, 3 items
            // and 1 item look the same.
            int shown = count > 0 ? 1 : 0;
            // Repeated reads in the same state do nothing.
            if (shown == this.m_shown)
            {
                return;
            }
            this.m_shown = shown;
            foreach (GameObject part in this.m_parts)
            {
                if (part != null)
                {
                    part.SetActive(shown == 1);
                }
            }
        }

        private void OnDestroy()
        {
            // This also runs when Update destroys the look after the owner goes away, so the parts
            // and LOD entries go with it.
            this.Remove();
        }

        /// <summary>Takes the instance's renderers out of the LOD group and destroys its parts.</summary>
        private void Remove()
        {
            if (this.m_lod != null)
            {
                LOD[] lods = this.m_lod.GetLODs();
                if (lods.Length > 0)
                {
                    List<Renderer> first = new List<Renderer>(lods[0].renderers);
                    // Null entries are dropped as well, such as renderers whose objects were
                    // already destroyed.
                    first.RemoveAll(r => r == null || this.m_renderers.Contains(r));
                    lods[0].renderers = first.ToArray();
                    this.m_lod.SetLODs(lods);
                }
                this.m_lod = null;
            }
            foreach (GameObject part in this.m_parts)
            {
                if (part != null)
                {
                    UnityEngine.Object.Destroy(part);
                }
            }
            // Empty lists make a second Remove do nothing.
            this.m_parts.Clear();
            this.m_renderers.Clear();
        }

        /// <summary>
        /// The chest on a bird already at rest, under its landed model.
        /// </summary>
        public static GameObject AddResting(Transform landedModel, string species, int count)
        {
            // A count of zero or less, or a failed load, gives the caller null.
            if (landedModel == null || count <= 0 || !Ready())
            {
                return null;
            }
            Fit fit = species == Species.Sparrow.Prefab ? s_sparrowSitting : s_crowSitting;
            // The name keeps the HolderName prefix so that Unload's sweep finds it. No CargoLook
            // tracks this holder and it is active from the start, so it stays with the caller.
            GameObject holder = new GameObject(HolderName + "Resting")
                { layer = landedModel.gameObject.layer };
            holder.transform.SetParent(landedModel, false);
            Place(holder.transform, fit.Anchor, Vector3.zero);
            holder.AddComponent<MeshFilter>().sharedMesh = fit.Mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = fit.Sparrow
                ? s_sparrowMaterial : s_crowMaterial;
            return holder;
        }
    }
}
