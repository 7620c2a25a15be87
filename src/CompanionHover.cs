/*
 * Gives each owned bird a child trigger sphere that the player can hover and use, and keeps those
 * spheres matched to ownership. Attach, AttachLoaded and Refresh read the owner id from the bird's
 * ZDO to decide which birds get one. Detach and RemoveAll tear them down and unregister the
 * petting RPC. Hover text and use depend on Mine: the local player's own bird offers petting,
 * staying and renaming, while another owner's bird offers only petting, which is sent as an RPC to
 * that bird's owner.
 */
using System.Text;
using BepInEx;
using UnityEngine;

namespace Birdheim;

/// <summary>
///     The bird as a target of its own: a trigger sphere at the bird's model offset that shows its name and takes
///     petting, renaming and the stay key.
/// </summary>
internal sealed class CompanionHover : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public const string NameKey = "Birdheim_name";

    /// <summary>
    ///     Sent to the bird's owner when another player pets it.
    /// </summary>
    public const string PettedRpc = "Birdheim_Petted";

    private ZNetView m_nview;

    public static void Attach(GameObject bird)
    {
        // A bird that already has a hover is left alone, so Refresh and AttachLoaded can both
        // reach the same bird without doubling it.
        if (bird.GetComponentInChildren<CompanionHover>() != null)
            return;

        var probe = new GameObject("Birdheim_Hover");
        probe.transform.SetParent(bird.transform, false);

        var kind = Species.Of(bird) ?? Species.Crow;
        probe.transform.localPosition = kind.ModelOffset;
        probe.layer = LayerMask.NameToLayer("character_ghost");

        var collider = probe.AddComponent<SphereCollider>();
        collider.isTrigger = true;
        // The size is floored at 0.6, so a bird of size 0.5 gets radius 0.27 and one of size 2
        // gets 0.9.
        collider.radius = 0.45f * Mathf.Max(kind.Size, 0.6f);

        var hover = probe.AddComponent<CompanionHover>();
        hover.m_nview = bird.GetComponent<ZNetView>();
        // Without a network view the sphere stays in place, but no petting RPC is registered for
        // it.
        if (hover.m_nview == null)
            return;
        // Unregistering first keeps a second registration under the same name off the view.
        hover.m_nview.Unregister(PettedRpc);
        hover.m_nview.Register<Vector3>(PettedRpc, hover.RPC_Petted);
    }

    /// <summary>Another player's petting, handled by the bird's owner.</summary>
    private void RPC_Petted(long sender, Vector3 from)
    {
        // Only the owner applies the petting. The this check covers a hover that was destroyed
        // before the call arrived.
        if (this == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;

        // The hover sits on the bird, so its parent is the bird that was petted.
        var companion = transform.parent != null ? transform.parent.GetComponent<Companion>() : null;
        if (companion == null)
            return;

        BirdheimPlugin.Log.LogInfo($"petted by another player (peer {sender}), {companion.State}");
        companion.Petted(from);
    }

    public static void Detach(GameObject bird)
    {
        foreach (var hover in bird.GetComponentsInChildren<CompanionHover>(true))
            Remove(hover);
    }

    /// <summary>
    ///     Removes every hover in the scene, inactive ones too.
    /// </summary>
    public static void RemoveAll()
    {
        foreach (var hover in FindObjectsByType<CompanionHover>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            Remove(hover);
    }

    /// <summary>
    /// DestroyImmediate removes the object at once, so a GetComponentInChildren check later in the
    /// same frame, as in Refresh, no longer finds it.
    /// </summary>
    private static void Remove(CompanionHover hover)
    {
        if (hover.m_nview != null)
            hover.m_nview.Unregister(PettedRpc);
        DestroyImmediate(hover.gameObject);
    }

    /// <summary>
    ///     Attaches the hover and the shoulder view to every owned bird that is already loaded.
    /// </summary>
    public static void AttachLoaded()
    {
        foreach (var bird in RandomFlyingBird.Instances)
            if (bird is RandomFlyingBird crow && crow.m_nview != null && crow.m_nview.IsValid() &&
                crow.m_nview.GetZDO().GetLong(Companion.OwnerHash) != 0)
            {
                Attach(crow.gameObject);
                ShoulderView.Attach(crow.gameObject);
            }
    }

    /// <summary>
    ///     Keeps hovers, lights and shoulder views in step with each bird's owner.
    /// </summary>
    public static void Refresh()
    {
        foreach (var bird in RandomFlyingBird.Instances)
        {
            // Birds that carry a Companion component are skipped, so only the other birds are
            // handled here.
            if (bird is not RandomFlyingBird crow || crow.m_nview == null || !crow.m_nview.IsValid() ||
                crow.GetComponent<Companion>() != null)
                continue;

            var owned = crow.m_nview.GetZDO().GetLong(Companion.OwnerHash) != 0;
            // Inactive hovers count too, which keeps a disabled one from being attached a second
            // time.
            var attached = crow.GetComponentInChildren<CompanionHover>(true) != null;
            if (owned && !attached)
            {
                Companion.ApplyVisualOffset(crow);
                Attach(crow.gameObject);
                BirdLight.Attach(crow.gameObject);
                ShoulderView.Attach(crow.gameObject);
            }
            else if (!owned && attached)
            {
                // Only the hover and the light are removed here, and the shoulder view is left as
                // it is.
                Detach(crow.gameObject);
                BirdLight.Detach(crow.gameObject);
            }
        }
    }

    /// <summary>
    /// Returns the local companion only when this hover hangs under it, so a null result marks
    /// someone else's bird.
    /// </summary>
    private Companion Mine()
    {
        var companion = Companion.Local;
        return companion != null && companion.transform == transform.parent ? companion : null;
    }

    public string GetHoverText()
    {
        var companion = Mine();
        var name = GetHoverName();

        if (companion == null)
        {
            // OwnerName looks only at players who are currently loaded. When none of them matches,
            // the owner line is left out.
            var owner = m_nview != null && m_nview.IsValid() ? OwnerName() : "";
            var line = owner.Length > 0 ? name + $"\n<size=80%>{owner}'s</size>" : name;
            return Localization.instance.Localize($"{line}\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
        }

        var action = companion.Staying ? Loc.L("companionhover.follow") : Loc.L("companionhover.stay");
        // On a gamepad in non-classic mode the rename modifier is the alt keys binding. Otherwise
        // it is the place binding.
        var rename = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys" : "$KEY_AltPlace";
        return Localization.instance.Localize($"{name}\n" +
                                              $"[<color=yellow><b>$KEY_Use</b></color>] $hud_pet\n" +
                                              $"[<color=yellow><b>{Settings.StayKey.Value}</b></color>] {action}\n" +
                                              $"[<color=yellow><b>{rename} + $KEY_Use</b></color>] $hud_rename");
    }

    public string GetHoverName()
    {
        if (Mine() != null)
            return Bond.Name(Player.m_localPlayer);
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(NameKey, Loc.L("common.bird")) : Loc.L("common.bird");
    }

    private string OwnerName()
    {
        // Reads the owner under its string key and compares it with each loaded player's id.
        var owner = m_nview.GetZDO().GetLong("Birdheim_owner", 0L);
        foreach (var player in Player.GetAllPlayers())
            if (player.GetPlayerID() == owner)
                return player.GetPlayerName();
        return "";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Use while holding the key, and use by anyone but the local player, are both ignored.
        if (hold || user != Player.m_localPlayer)
            return false;

        if (Mine() == null)
        {
            // On someone else's bird the alternate use is refused. Petting also needs
            // Petting.Ready, a valid view and an owner id that is set.
            if (alt || !Petting.Ready || m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetLong("Birdheim_owner") == 0)
                return false;
            Petting.PetOthers(Player.m_localPlayer, transform.parent, GetHoverName(), m_nview);
            return true;
        }

        // The alternate use renames the bird.
        if (alt)
        {
            // Opens the text dialog with a ten-character limit, and the entered name comes back
            // through SetText.
            TextInput.instance.RequestText(this, "$hud_rename", 10);
            return true;
        }

        if (!Petting.Ready)
            return false;

        Petting.Pet(Player.m_localPlayer, Mine());
        return true;
    }

    /// <summary>
    ///     Whether the stay key was pressed while the player looks at their own bird.
    /// </summary>
    public static bool StayKeyOnBird(Player player)
    {
        // The key is ignored while flying as the bird or while a UI is open. It also counts only
        // when BirdFlight.Pressed reports it.
        if (player == null || BirdFlight.Active || BirdFlight.UiOpen() || !BirdFlight.Pressed(Settings.StayKey.Value))
            return false;
        var hover = player.GetHoverObject();
        var target = hover != null ? hover.GetComponent<CompanionHover>() : null;
        // The player's hover object must itself carry a CompanionHover that belongs to the local
        // player's bird.
        return target != null && target.Mine() != null;
    }

    public static void UpdateStayKey()
    {
        var player = Player.m_localPlayer;
        if (StayKeyOnBird(player))
            Bond.ToggleStay(player);
    }

    /// <summary>
    /// Fills the rename field with the current name. For someone else's bird the field is left
    /// empty.
    /// </summary>
    public string GetText()
    {
        if (Mine() == null)
            return "";
        return Bond.Name(Player.m_localPlayer);
    }

    public void SetText(string text)
    {
        Bond.Rename(Player.m_localPlayer, text);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public float GetHoverOffset()
    {
        return 1.5f;
    }
}
