// Stand-in for the game's Player: a plain replacement written for the Birdheim example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public PieceTable m_buildPieces;
    public bool m_noPlacementCost;
    public Skills m_skills;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public float m_maxInteractDistance = 5f;
    public CraftingStation m_currentStation;
    public BiomeSector m_currentBiomeData;
    public bool m_teleporting;
    public bool m_attached;
    public Transform m_attachPoint;
    public long m_playerID;
    public string m_playerName = "";
    public int m_guardianPowerHash;
    public float m_guardianPowerCooldown;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < bestDistance) { bestDistance = distance; best = player; }
        }
        return best;
    }

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_localPlayer == null) SetLocalPlayer();
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (this == m_localPlayer && TakeInput()) FindHoverObject(out m_hovering, out m_hoveringCreature);
        else { m_hovering = null; m_hoveringCreature = null; }
        // The use button interacts with what the player is hovering (with the alternative button held: the other use).
        if (this == m_localPlayer && TakeInput() && !InventoryGui.IsVisible() && m_hovering != null && ZInput.GetButtonDown("Use"))
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        // The attack button swings the weapon in hand at what stands before the player.
        if (this == m_localPlayer && TakeInput() && !InventoryGui.IsVisible() && !InPlaceMode() && ZInput.GetButtonDown("Attack")) StartAttack(null, false);
        if (this == m_localPlayer && TakeInput())
        {
            for (int i = 1; i <= 8; i++)
                if (ZInput.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
            AutoPickup();
            UpdateKnownRecipesList();
            if (!InventoryGui.IsVisible()) UpdatePlacement();
        }
        if (WorldGenerator.instance != null)
        {
            m_currentBiomeData = WorldGenerator.instance.GetBiomeSector(transform.position, false);
            m_knownBiome.Add(BiomeSector.GetBiomeName(m_currentBiomeData.Biome));
        }
        UpdateEnvStatusEffects(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_attached && m_attachPoint != null)
        {
            transform.position = m_attachPoint.position;
            transform.rotation = m_attachPoint.rotation;
        }
        UpdateEyeRotation();
        if (this == m_localPlayer && ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
    }

    // --- the body's motion from the controller's input: walk or run along the look, jump from the ground.
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_jump;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public Vector3 m_carried;

    public void SetControls(Vector3 movedir, bool run, bool jump)
    {
        m_moveDir = movedir;
        m_run = run;
        m_jump |= jump;
        m_running = run && movedir.sqrMagnitude > 0.01f;
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f) m_lookYaw = Quaternion.LookRotation(flat.normalized, Vector3.up);
        m_lookPitch = Mathf.Clamp(-Mathf.Atan2(dir.y, flat.magnitude) * Mathf.Rad2Deg, -89f, 89f);
    }

    public Vector3 GetLookDir() => m_eye != null ? m_eye.forward : transform.forward;
    /// <summary>
    /// Counts the body as grounded when it is no more than 0.05 above the zone system's ground
    /// height, or above height 0 when there is no zone system. A built floor, a roof or a deck
    /// above the terrain therefore does not count. The game's Character gets ground contact from
    /// the body's collisions instead.
    /// </summary>
    public bool IsOnGround() => transform.position.y <= (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f) + 0.05f;

    public void UpdateEyeRotation()
    {
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateTeleport(Time.fixedDeltaTime);
        if (m_attached && m_body != null) m_body.linearVelocity = Vector3.zero; // held at the attach point
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_attached || IsDead()) { m_jump = false; return; }
        if (m_moveDir.sqrMagnitude > 0.01f) transform.rotation = m_lookYaw;
        if (m_body == null) return;
        Vector3 velocity = m_moveDir * (m_run ? m_runSpeed : m_walkSpeed);
        velocity.y = m_body.linearVelocity.y;
        // On a ship's deck the body stands on the deck and goes along with it (and keeps that speed in a jump off it).
        bool onDeck = OnShipDeck(out RaycastHit deck, out Ship ship) && velocity.y <= 0.01f;
        if (onDeck)
        {
            transform.position = new Vector3(transform.position.x, deck.point.y, transform.position.z);
            Vector3 carried = ship.m_body != null ? ship.m_body.GetPointVelocity(deck.point) : Vector3.zero;
            m_carried = new Vector3(carried.x, 0f, carried.z);
            velocity.y = carried.y;
        }
        else if (IsOnGround()) m_carried = Vector3.zero;
        velocity += m_carried;
        if (m_jump && (onDeck || IsOnGround())) velocity.y = m_jumpForce;
        m_jump = false;
        m_body.linearVelocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !m_dead && !m_teleporting && !InCutscene();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InCutscene() => false;

    // The nearest thing in front of the eyes within reach: the object hit, and the creature it belongs to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        Vector3 from = camera != null ? camera.transform.position : (m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f);
        Vector3 dir = camera != null ? camera.transform.forward : transform.forward;
        int count = Physics.RaycastNonAlloc(from, dir, s_hoverHits, 50f, ~0, QueryTriggerInteraction.Collide);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = s_hoverHits[i];
            if (hit.collider == null || hit.collider.attachedRigidbody == m_body) continue;
            if (hit.distance >= best || Vector3.Distance(hit.point, transform.position + Vector3.up) > m_maxInteractDistance) continue;
            best = hit.distance;
            hover = hit.collider.attachedRigidbody != null && hit.collider.GetComponent<Interactable>() == null ? hit.collider.attachedRigidbody.gameObject : hit.collider.gameObject;
            hoverCreature = hover.GetComponentInParent<Character>();
        }
    }

    private static readonly RaycastHit[] s_hoverHits = new RaycastHit[32];

    public override GameObject GetHoverObject() => m_hovering;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        for (Transform at = go.transform; at != null; at = at.parent)
            foreach (MonoBehaviour part in at.GetComponents<MonoBehaviour>())
                if (part is Interactable target) return target.Interact(this, hold, alt);
        return false;
    }

    // The number keys use the items in the first row of the inventory (on what is hovered, if it takes them).
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    // Items that may be picked up are taken when the player comes near them.
    public float m_autoPickupRange = 2f;

    public void AutoPickup()
    {
        Vector3 center = transform.position + Vector3.up;
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
            if (item != null && item.m_autoPickup && Vector3.Distance(item.transform.position, center) < m_autoPickupRange) item.Pickup(this);
    }

    // The materials the player has held are known; the build menu offers what they can make.
    public void UpdateKnownRecipesList()
    {
        bool added = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) added |= m_knownMaterial.Add(item.m_shared.m_name);
        if (added) UpdateAvailablePiecesList();
    }

    // --- building: with a build tool in hand, Attack places the piece chosen in the build menu at the aimed point, Remove takes the aimed piece down.
    public Piece m_selectedPiece;
    public float m_maxPlaceDistance = 8f;

    public bool InPlaceMode() => m_inventory.GetAllItems().Exists(item => item.m_equipped && item.m_shared.m_buildPieces != null);
    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;
    public Piece GetSelectedPiece() => m_selectedPiece;

    public void UpdatePlacement()
    {
        if (!InPlaceMode() || (Hud.instance != null && Hud.instance.IsPieceSelectionVisible())) return;
        if (ZInput.GetButtonDown("Attack") && m_selectedPiece != null) PlacePiece(m_selectedPiece);
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    // The nearest solid thing the crosshair points at within building reach.
    public bool AimedPoint(out RaycastHit aimed)
    {
        aimed = default;
        Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        Vector3 from = camera != null ? camera.transform.position : m_eye.position;
        Vector3 dir = camera != null ? camera.transform.forward : m_eye.forward;
        int count = Physics.RaycastNonAlloc(from, dir, s_hoverHits, 50f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = s_hoverHits[i];
            if (hit.collider == null || hit.collider.attachedRigidbody == m_body || hit.distance >= best) continue;
            if (Vector3.Distance(hit.point, transform.position) > m_maxPlaceDistance) continue;
            best = hit.distance;
            aimed = hit;
        }
        return best < float.MaxValue;
    }

    public bool PlacePiece(Piece piece)
    {
        if (!AimedPoint(out RaycastHit aimed)) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 face = new Vector3(transform.position.x - aimed.point.x, 0f, transform.position.z - aimed.point.z);
        Quaternion rotation = face.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(face.normalized, Vector3.up) : Quaternion.identity;
        GameObject placed = Instantiate(piece.gameObject, aimed.point, rotation);
        ZNetView view = placed.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set("creator", GetPlayerID());
        Piece made = placed.GetComponent<Piece>();
        if (made != null) made.m_creator = GetPlayerID();
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        piece.m_placeEffect.Create(aimed.point, rotation, placed.transform);
        return true;
    }

    public bool RemovePiece()
    {
        if (!AimedPoint(out RaycastHit aimed)) return false;
        Piece piece = aimed.collider.GetComponentInParent<Piece>();
        if (piece == null) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove();
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// <summary>
    /// Only Cold, Freezing and Wet are set here, each straight from EnvMan's static flags, and dt
    /// goes unused. The game's version also handles effects such as shelter, resting and warmth
    /// near a fire, with timers driven by dt.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        SetEnvEffect("Cold", EnvMan.s_isCold && !EnvMan.s_isFreezing);
        SetEnvEffect("Freezing", EnvMan.s_isFreezing);
        SetEnvEffect("Wet", EnvMan.s_isWet);
    }

    private void SetEnvEffect(string name, bool on)
    {
        int hash = name.GetStableHashCode();
        if (on && !m_seman.HaveStatusEffect(hash)) m_seman.AddStatusEffect(hash, false, 0, 0f);
        else if (!on && m_seman.HaveStatusEffect(hash)) m_seman.RemoveStatusEffect(hash, true);
    }

    public override bool IsPlayer() => true;
    public override bool IsAttached() => m_attached;
    public override bool IsTeleporting() => m_teleporting;
    public override bool InInterior() => m_inInterior;
    public Transform GetAttachPoint() => m_attachPoint;

    public Ship GetStandingOnShip() => OnShipDeck(out _, out Ship ship) ? ship : null;

    public bool OnShipDeck(out RaycastHit hit, out Ship ship)
    {
        ship = Physics.Raycast(transform.position + Vector3.up * 0.2f, Vector3.down, out hit, 1f, ~0, QueryTriggerInteraction.Ignore) && hit.collider != null
            ? hit.collider.GetComponentInParent<Ship>() : null;
        return ship != null;
    }

    // Kept in the ZDO too, where the other games read them.
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetLong("playerID", m_playerID) : m_playerID;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", name);
        }
    }
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    public BiomeSector GetCurrentBiomeData() => m_currentBiomeData;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool NoCostCheat() => m_noPlacementCost;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            int need = requirement.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (m_inventory.CountItems(name) < need) return false;
        }
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown:
                    if (!m_knownMaterial.Contains(name)) return false;
                    break;
                case RequirementMode.CanAlmostBuild:
                    if (!m_inventory.GetAllItems().Exists(item => item.m_shared.m_name == name)) return false;
                    break;
                default:
                    if (m_inventory.CountItems(name) < requirement.m_amount) return false;
                    break;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(qualityLevel);
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces == null) return;
        m_buildPieces.m_availablePieces.Clear();
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && (m_noPlacementCost || HaveRequirements(piece, RequirementMode.IsKnown)))
                m_buildPieces.m_availablePieces.Add(piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianPowerHash == 0 || m_guardianPowerCooldown > 0f) return false;
        StatusEffect power = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(m_guardianPowerHash) : null;
        if (power == null) return false;
        m_seman.AddStatusEffect(power, true);
        m_guardianPowerCooldown = power.m_cooldown;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        if (hit.GetTotalDamage() > 0f && this == m_localPlayer)
            Message(MessageHud.MessageType.TopLeft, "-" + Mathf.CeilToInt(hit.GetTotalDamage()) + " $hud_health");
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertInFront = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertInFront);
    }

    /// <summary>
    /// The distantTeleport argument is ignored in this stub, while the game's Player records it for
    /// the teleport under way. The move itself only happens later, in UpdateTeleport.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || IsDead()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // A teleport under way: the body goes there after a moment, and it ends once the area there is ready.
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public float m_teleportTimer;

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = m_teleportTargetPos.y;
        m_inInterior = m_teleportTargetPos.y > DungeonDoor.InteriorHeight / 2f; // into a dungeon's interior, or out of it
        if (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTargetPos) || m_teleportTimer > 10f) m_teleporting = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        m_inventory.Save(pkg);
        pkg.Write(m_knownRecipes.Count);
        foreach (string name in m_knownRecipes) pkg.Write(name);
        pkg.Write(m_knownMaterial.Count);
        foreach (string name in m_knownMaterial) pkg.Write(name);
        pkg.Write(m_knownBiome.Count);
        foreach (string name in m_knownBiome) pkg.Write(name);
        if (m_skills != null) { pkg.Write(true); m_skills.Save(pkg); }
        else pkg.Write(false);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>
    /// The leading version number is read and dropped, so every package is taken in the one layout
    /// that Save writes. The game's Player.Load branches on that number to read older layouts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        SetMaxHealth(pkg.ReadSingle());
        float health = pkg.ReadSingle();
        m_currentHealth = Mathf.Clamp(health, 1f, GetMaxHealth());
        m_inventory.Load(pkg);
        m_knownRecipes.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownRecipes.Add(pkg.ReadString());
        m_knownMaterial.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownMaterial.Add(pkg.ReadString());
        m_knownBiome.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_knownBiome.Add(pkg.ReadString());
        if (pkg.ReadBool() && m_skills != null) m_skills.Load(pkg);
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }
}
