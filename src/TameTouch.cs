using UnityEngine;

namespace Birdheim;

/// <summary>
/// A wild bird that has begun to trust as a target of its own: a trigger sphere on the bird that shows how far
/// its trust has come, and takes the band once it trusts enough.
/// </summary>
internal sealed class TameTouch : MonoBehaviour, Hoverable, Interactable
{
    private RandomFlyingBird m_bird;

    public static void Attach(RandomFlyingBird bird)
    {
        var probe = new GameObject("Birdheim_TameTouch");
        probe.transform.SetParent(bird.transform, false);

        var kind = Species.Of(bird.gameObject) ?? Species.Crow;
        probe.transform.localPosition = kind.ModelOffset;
        probe.layer = LayerMask.NameToLayer("character_ghost");

        var collider = probe.AddComponent<SphereCollider>();
        collider.isTrigger = true;
        collider.radius = 0.45f * Mathf.Max(kind.Size, 0.6f);

        probe.AddComponent<TameTouch>().m_bird = bird;
    }

    public static void Remove(TameTouch touch)
    {
        DestroyImmediate(touch.gameObject);
    }

    private ZDO Zdo => m_bird != null && m_bird.m_nview != null && m_bird.m_nview.IsValid() ? m_bird.m_nview.GetZDO() : null;

    public string GetHoverName()
    {
        return Loc.L((m_bird != null ? Species.Of(m_bird.gameObject) : null)?.Label ?? Species.Crow.Label);
    }

    public string GetHoverText()
    {
        var zdo = Zdo;
        if (zdo == null)
            return "";
        var text = $"{GetHoverName()}\n<size=80%>{Taming.Trust(zdo)}</size>";
        if (Taming.Ready(zdo, Player.m_localPlayer))
            text += $"\n[<color=yellow><b>1-8</b></color>] {Loc.L("taming.put_the_band_on")}";
        return text;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var zdo = Zdo;
        if (hold || user != Player.m_localPlayer || zdo == null)
            return false;
        Bond.Tell(Player.m_localPlayer, Taming.Ready(zdo, Player.m_localPlayer) ? Loc.L("taming.put_the_band_on") : Taming.Trust(zdo));
        return true;
    }

    // The band, used on the bird.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user != Player.m_localPlayer || !BandItem.Is(item) || m_bird == null)
            return false;
        Taming.Band(Player.m_localPlayer, m_bird, item);
        return true;
    }
}
