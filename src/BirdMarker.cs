using UnityEngine;

namespace Birdheim;

// A map pin for my own bird: up while I have one and she is staying, far from me, or I am seeing through her; removed otherwise.
static class BirdMarker
{
    /// <summary>
    /// How far she may be from where she follows before she gets a pin.
    /// </summary>
    private const float Beside = 6f;

    private static Minimap.PinData s_pin;
    private static Minimap s_map;
    private static string s_name;
    private static bool s_body;

    public static void Update()
    {
        var map = Minimap.instance;
        var player = Player.m_localPlayer;
        if (!Settings.MapMarker.Value || map == null || player == null || !Bond.HasBird(player) || !Where(player, out var at, out var body))
        {
            Remove();
            return;
        }

        var name = body ? player.GetPlayerName() : Bond.Name(player); // the player's name on their own body
        if (s_pin == null || s_map != map || s_name != name || s_body != body || !map.m_pins.Contains(s_pin))
        {
            Remove();
            s_pin = map.AddPin(at, Minimap.PinType.Player, name, false, false, 0L, default);
            if (!body) s_pin.m_icon = Icons.MapFeather() ?? Icons.Feather();
            s_map = map;
            s_name = name;
            s_body = body;
        }
        if ((s_pin.m_pos - at).sqrMagnitude > 0.04f)
        {
            s_pin.m_pos = at;
            map.m_pinUpdateRequired = true;
        }
    }

    /// <summary>
    /// Where the pin goes: the player's body while the camera is on the bird (body true), else the bird when she is staying or far from
    /// where she follows, else where she is stored.
    /// </summary>
    private static bool Where(Player player, out Vector3 at, out bool body)
    {
        body = false;
        var bird = Companion.Local;
        if (bird == null)
        {
            return Bond.StayingAt(player, out at);
        }
        if (BirdFlight.CameraOnBird) (at, body) = (player.transform.position, true);
        else at = bird.transform.position;
        return body || bird.Staying || Utils.DistanceXZ(at, Bond.Followed(player)) > Beside;
    }

    public static void Remove()
    {
        if (s_pin != null && s_map != null) s_map.RemovePin(s_pin);
        (s_pin, s_map, s_name) = (null, null, null);
    }
}
