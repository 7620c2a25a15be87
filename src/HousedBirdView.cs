using UnityEngine;

namespace Birdheim;

/// <summary>
/// A housed bird drawn on her perch: the landed model of her species with every component stripped, idling, turning to watch a nearby player,
/// and offering her owner to take her along or to let her go.
/// </summary>
sealed class HousedBirdView : MonoBehaviour, Hoverable, Interactable
{
    private const float Scale = 0.55f;
    private const float LookFrom = 6f;
    private const float LookUntil = 7.5f;

    public BirdHouse House;
    public int Id;
    public int Seat = -1;

    private string m_name = "";
    private string m_species = "";
    private string m_ownerName = "";

    // What she carries and wears, shown on the resting model.
    private GameObject m_cargo;
    private int m_cargoCount;
    private GameObject m_gear;
    private GearKind m_gearKind;

    // The landed model of her species, instantiated without its components.
    private Transform m_model;
    private Vector3 m_modelScale = Vector3.one;

    private long m_owner;
    private Vector3 m_at;
    private float m_baseYaw;

    // Her idle behaviour: head turns towards a watcher or glancing away, bows, and the resting moves.
    private RestMoves m_rest;
    private float m_next;
    private float m_turnTime = -1f;
    private float m_bowTime = -1f;
    private float m_turnFrom;
    private float m_turnTo;
    private float m_turnLength = 0.22f;
    private float m_yaw;
    private Player m_watched;
    private float m_lookWait;
    private float m_glanceUntil;

    public static HousedBirdView Make(BirdHouse house, HousedBird bird, Vector3 at, float yaw)
    {
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(bird.Species) ?? ZNetScene.instance.GetPrefab("Crow") : null;
        var flying = prefab ? prefab.GetComponent<RandomFlyingBird>() : null;
        if (flying == null || flying.m_landedModel == null)
        {
            return null;
        }

        var go = new GameObject("Birdheim_HousedBird");
        go.SetActive(false); // so Awake sees no ZNetView: this is not a server object
        go.layer = LayerMask.NameToLayer("character_ghost");

        // The body only: every behaviour, collider and animator of the model goes.
        var model = Object.Instantiate(flying.m_landedModel, go.transform, false);
        model.SetActive(true);
        foreach (var c in model.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(c);
        foreach (var c in model.GetComponentsInChildren<Component>(true)) if (c is Collider or Animator) Object.DestroyImmediate(c);

        // The interaction shape: a trigger, so it stops nothing.
        var trigger = go.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0f, 0.45f, 0f);
        trigger.radius = 0.5f;

        go.transform.localScale = Vector3.one * Scale;

        var view = go.AddComponent<HousedBirdView>();
        view.m_model = model.transform;
        view.m_modelScale = model.transform.localScale;
        view.m_rest = new RestMoves(Species.ByPrefab(bird.Species) ?? Species.Crow);
        view.Set(house, bird);
        view.Place(at, yaw);
        view.m_next = Random.Range(2f, 10f);
        go.SetActive(true);
        return view;
    }

    public void Set(BirdHouse house, HousedBird bird)
    {
        House = house;
        Id = bird.Id;
        Seat = bird.Seat;
        m_name = bird.Name;
        m_species = bird.Species;
        m_owner = bird.Owner;
        m_ownerName = bird.OwnerName;

        var count = Cargo.CountOf(bird.Cargo);
        if (count != m_cargoCount || (count > 0) != (m_cargo != null))
        {
            if (m_cargo) Object.Destroy(m_cargo);
            m_cargo = CargoLook.AddResting(m_model, m_species, count);
            m_cargoCount = count;
        }

        var kind = Gear.KindIn(bird.Gear);
        if (kind != m_gearKind || (kind != GearKind.None) != (m_gear != null))
        {
            if (m_gear) Object.Destroy(m_gear);
            m_gear = GearLook.AddResting(m_model, m_species, kind);
            m_gearKind = kind;
        }
    }

    public void Place(Vector3 at, float yaw)
    {
        m_at = at;
        m_baseYaw = m_yaw = yaw;
        transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
    }

    private void Update()
    {
        if (House == null) // the house is gone
        {
            Destroy(gameObject);
            return;
        }

        var dt = Time.deltaTime;
        var bounce = 0f;
        var lean = 0f;

        m_next -= dt;
        if (m_next <= 0f)
        {
            m_next = Random.Range(4f, 14f);
            var roll = Random.value;
            if (m_rest.Doze <= 0.5f && !m_rest.Busy)
            {
                if (m_watched != null && roll < 0.3f)
                {
                    HopTo(m_yaw + ((Random.value < 0.5f ? -1f : 1f) * Random.Range(35f, 75f)));
                    m_glanceUntil = Time.time + Random.Range(0.8f, 2.2f);
                }
                else if (roll < 0.45f)
                {
                    // No watcher: look round herself.
                    if (m_watched == null) HopTo(m_baseYaw + Random.Range(-70f, 70f));
                }
                else if (roll < 0.6f)
                {
                    m_bowTime = 0f;
                }
                else
                {
                    m_rest.StartAny(Random.value, true);
                }
            }
        }

        var near = Player.GetClosestPlayer(m_at, 4f);
        m_rest.Step(dt, RestMoves.SleepyWeather() && near == null);
        Look(dt);
        if (m_turnTime >= 0f)
        {
            m_turnTime += dt;
            var f = Mathf.Clamp01(m_turnTime / m_turnLength);
            m_yaw = Mathf.LerpAngle(m_turnFrom, m_turnTo, Mathf.SmoothStep(0f, 1f, f));
            bounce = Mathf.Sin(f * Mathf.PI) * 0.06f * Scale;
            if (f >= 1f) m_turnTime = -1f;
        }

        if (m_bowTime >= 0f)
        {
            const float bow = 0.4f;
            m_bowTime += dt;
            var f = Mathf.Clamp01(m_bowTime / bow);
            lean = Mathf.Sin(f * Mathf.PI) * 30f;
            if (f >= 1f) m_bowTime = -1f;
        }

        transform.SetPositionAndRotation(m_at + Vector3.up * (bounce + m_rest.Lift * Scale), Quaternion.Euler(lean, m_yaw, 0f) * m_rest.Turn);
        if (m_model != null) m_model.localScale = Vector3.Scale(m_modelScale, m_rest.Puff);
    }

    /// <summary>
    /// Turns her towards the closest player in range, after a short wait.
    /// </summary>
    private void Look(float dt)
    {
        var next = Player.GetClosestPlayer(m_at, m_watched != null ? LookUntil : LookFrom);
        if (next != m_watched)
        {
            m_watched = next;
            m_lookWait = Random.Range(0.2f, 0.8f);
        }
        if (m_watched == null || m_rest.Doze > 0.5f || m_rest.Busy || m_turnTime >= 0f || Time.time < m_glanceUntil) return;

        var to = m_watched.transform.position - m_at;
        if (to.x * to.x + to.z * to.z < 0.04f) return; // right on her reads as no direction
        var aim = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        if (Mathf.Abs(Mathf.DeltaAngle(m_yaw, aim)) < 20f) return; // already pointing about the right way

        m_lookWait -= dt;
        if (m_lookWait > 0f) return;
        HopTo(aim);
        m_lookWait = Random.Range(0.15f, 0.6f);
    }

    /// <summary>
    /// Who she watches, how far and how far off her facing.
    /// </summary>
    internal string DescribeLook()
    {
        if (m_watched == null) return "nobody near";
        var to = m_watched.transform.position - m_at;
        var aim = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        return $"{m_watched.GetPlayerName()} {Mathf.Sqrt(to.x * to.x + to.z * to.z):F1} m, off {Mathf.DeltaAngle(m_yaw, aim):F0} deg" +
               (Time.time < m_glanceUntil ? " (glancing away)" : "");
    }

    private void HopTo(float yaw)
    {
        m_turnFrom = m_yaw;
        m_turnTo = yaw;
        m_turnTime = 0f;
        m_turnLength = 0.22f + (Mathf.Abs(Mathf.DeltaAngle(m_yaw, yaw)) / 900f);
    }

    // Hoverable: the owner takes her along or lets her go with the use key.

    private bool Mine => Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID();

    public string GetHoverText()
    {
        var name = Mine || m_ownerName.Length == 0 ? m_name : m_name + "\n<size=80%>" + Loc.L("birdhouse.s", m_ownerName) + "</size>";
        if (!Mine) return name; // others see the name only

        var alt = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace";
        var letGo = Flock.LetGoArmed(Id)
            ? "<color=orange>" + Loc.L("birdhouse.again_let_go_for_good") + "</color>"
            : Loc.L("birdhouse.let_go");
        return name + Localization.instance.Localize(
            $"\n[<color=yellow><b>$KEY_Use</b></color>] {Loc.L("birdhouse.take_along")}" +
            $"\n[<color=yellow><b>{alt} + $KEY_Use</b></color>] {letGo}");
    }
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !Mine || House == null || !House.Valid) return false;
        if (alt) Flock.AskLetGo(Player.m_localPlayer, House, Id);
        else Flock.AskTake(Player.m_localPlayer, House, Id);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 1f;
}
