using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// Other players flying as birds: each tells the others where their body stands, the public player list shows their body instead of
/// the bird, and the map gets a feather pin where the bird is.
/// </summary>
static class FlownMarkers
{
    // Sent by the flying player to everybody; my own packet is ignored by sender.
    private const string Rpc = "Birdheim_Flown";

    /// <summary>
    /// How often a flying player sends, and how long a message stays fresh.
    /// </summary>
    private const float Every = 1f, Lasts = 3.5f;

    private static readonly System.Collections.Generic.Dictionary<long, Flier> s_fliers = new();

    private static ZRoutedRpc s_registeredOn;
    private static Minimap s_map;
    private static bool s_flyingOut;
    private static float s_sentAt = -99f;

    private sealed class Flier
    {
        public Vector3 Body;                   // where they stand
        public Vector3 Bird;                   // where their bird is, from the public list
        public string Name;
        public float At;                       // when the message came
        public bool HaveBird;
        public Minimap.PinData Pin;
    }

    public static void Update(float dt)
    {
        Register();
        Send();
        Draw(dt);
    }

    /// <summary>
    /// Registers the handler on each new routed RPC instance.
    /// </summary>
    private static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == s_registeredOn) return;
        rpc.m_functions[Rpc.GetStableHashCode()] = new RoutedMethod<Vector3, string, bool>(OnFlown);
        s_registeredOn = rpc;
    }

    private static void Send()
    {
        var me = Player.m_localPlayer;
        var flying = me != null && Patches.Split;
        if (flying ? Time.time - s_sentAt < Every : !s_flyingOut) return;
        if (ZRoutedRpc.instance == null) return;

        s_flyingOut = flying;
        s_sentAt = Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, me != null ? me.transform.position : Vector3.zero,
            flying ? Bond.Name(me) : "", flying);
    }

    /// <summary>
    /// A message from another player: their body and bird name while flying, or that they stopped.
    /// </summary>
    private static void OnFlown(long sender, Vector3 body, string name, bool flying)
    {
        if (sender == ZDOMan.GetSessionID()) return;
        if (!flying)
        {
            if (s_fliers.TryGetValue(sender, out var gone)) RemovePin(gone);
            s_fliers.Remove(sender);
            return;
        }
        if (!s_fliers.TryGetValue(sender, out var flier)) s_fliers[sender] = flier = new Flier();
        flier.Body = body;
        flier.Name = name;
        flier.At = Time.time;
    }

    /// <summary>
    /// For a known flier the public list's position is their bird: it is remembered and replaced by their body.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetOtherPublicPlayers))]
    private static class ZNet_GetOtherPublicPlayers
    {
        private static void Postfix(System.Collections.Generic.List<ZNet.PlayerInfo> playerList)
        {
            if (s_fliers.Count == 0) return;
            for (var i = 0; i < playerList.Count; i++)
            {
                var info = playerList[i];
                if (!s_fliers.TryGetValue(info.m_characterID.UserID, out var flier) || !Fresh(flier)) continue;

                flier.Bird = info.m_position;
                flier.HaveBird = true;
                info.m_position = flier.Body;
                playerList[i] = info;
            }
        }
    }

    private static bool Fresh(Flier flier) => Time.time - flier.At < Lasts;

    /// <summary>
    /// One feather pin per fresh flier with a known bird, moved smoothly towards her; stale fliers lose their pin and entry.
    /// </summary>
    private static void Draw(float dt)
    {
        var map = Minimap.instance;
        if (map != s_map) // a new map: the old pins went with the old one
        {
            foreach (var flier in s_fliers.Values) flier.Pin = null;
            s_map = map;
        }
        if (map == null) return;

        System.Collections.Generic.List<long> gone = null;
        foreach (var kv in s_fliers)
        {
            var flier = kv.Value;
            if (!Fresh(flier))
            {
                (gone ??= new()).Add(kv.Key);
                continue;
            }
            if (!flier.HaveBird) continue;

            if (flier.Pin == null || !map.m_pins.Contains(flier.Pin))
            {
                flier.Pin = map.AddPin(flier.Bird, Minimap.PinType.Player, flier.Name, false, false, 0L, default);
                flier.Pin.m_icon = Icons.MapFeather() ?? Icons.Feather();
            }
            else
            {
                var at = Vector3.MoveTowards(flier.Pin.m_pos, flier.Bird, 200f * dt);
                if (at != flier.Pin.m_pos)
                {
                    flier.Pin.m_pos = at;
                    map.m_pinUpdateRequired = true;
                }
            }
        }
        if (gone == null) return;
        foreach (var id in gone)
        {
            RemovePin(s_fliers[id]);
            s_fliers.Remove(id);
        }
    }

    private static void RemovePin(Flier flier)
    {
        if (flier.Pin != null && s_map != null) s_map.RemovePin(flier.Pin);
        flier.Pin = null;
    }

    /// <summary>
    /// Removes every pin, forgets every flier and unregisters the handler.
    /// </summary>
    public static void Unload()
    {
        foreach (var flier in s_fliers.Values) RemovePin(flier);
        s_fliers.Clear();
        if (s_registeredOn != null && s_registeredOn == ZRoutedRpc.instance) s_registeredOn.m_functions.Remove(Rpc.GetStableHashCode());
        (s_registeredOn, s_map, s_flyingOut) = (null, null, false);
    }

    /// <summary>
    /// Every known flier and where the player pins stand.
    /// </summary>
    public static string Describe()
    {
        var heard = s_fliers.Count == 0 ? "no other player flying"
            : string.Join("; ", s_fliers.Select(e =>
                $"{e.Key}: {e.Value.Name} body {e.Value.Body.x:F0},{e.Value.Body.z:F0} bird {(e.Value.HaveBird ? $"{e.Value.Bird.x:F0},{e.Value.Bird.z:F0}" : "-")} {Time.time - e.Value.At:F1} s ago pin={(e.Value.Pin != null ? $"{e.Value.Pin.m_pos.x:F0},{e.Value.Pin.m_pos.z:F0}" : "-")}"));
        return heard + (Minimap.instance != null
            ? " | player markers: " + string.Join(", ", Minimap.instance.m_playerPins.Select(p => $"{p.m_name} {p.m_pos.x:F0},{p.m_pos.z:F0}"))
            : "");
    }
}
