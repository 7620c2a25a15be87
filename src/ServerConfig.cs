using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Birdheim;

// Keep the server's settings when one is sending them, so a shared world plays by one set
// of rules and nobody's own file decides them for the others.
//
// The server sends its table when a client asks for one and once the peer is recorded.
// A host without the mod sends nothing and everyone's own settings stand. A client puts
// its own back when the world is left.
internal static class ServerConfig
{
    private const string Rpc = "Birdheim_Config";
    private const string AskRpc = "Birdheim_ConfigAsk";

    private static ZPackage s_fromServer;
    private static Dictionary<ConfigEntryBase, string> s_own;
    private static bool s_applying;
    private static bool s_dirty;
    private static bool s_refresh;

    public static bool FromServer => s_own is not null;

    // Once the game's side is up.
    public static void Install()
    {
        Settings.File.SettingChanged += OnChanged;
        Settings.File.ConfigReloaded += OnReloaded;
        if (ZNet.instance == null)
        {
            return;
        }

        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (ZNet.instance.IsServer())
            {
                Answer(peer);
            }
            else
            {
                Listen(peer);
                peer.m_rpc?.Invoke(AskRpc);
            }
        }
    }

    public static void Uninstall()
    {
        Settings.File.SettingChanged -= OnChanged;
        Settings.File.ConfigReloaded -= OnReloaded;
        Restore(false);
    }

    private static void OnChanged(object sender, SettingChangedEventArgs e)
    {
        if (!s_applying && Settings.Synced.Contains(e.ChangedSetting))
        {
            s_dirty = true;
        }

        string section = e.ChangedSetting.Definition.Section;
        if (section == "Gear" || section == "BirdHouse" || section == "Taming")
        {
            s_refresh = true;
        }
    }

    private static void OnReloaded(object sender, System.EventArgs e)
    {
        s_dirty = true;
    }

    public static void Update()
    {
        if (s_refresh)
        {
            s_refresh = false;
            Refresh();
        }

        if (!s_dirty || ZNet.instance == null)
        {
            return;
        }

        s_dirty = false;
        if (ZNet.instance.IsServer())
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Send(peer.m_rpc);
            }
        }
        else if (s_fromServer is not null)
        {
            Apply(s_fromServer);
        }
    }

    private static void Send(ZRpc rpc)
    {
        if (rpc is null)
        {
            return;
        }

        ZPackage pkg = new ZPackage();
        pkg.Write(Settings.Synced.Count);
        foreach (ConfigEntryBase entry in Settings.Synced)
        {
            pkg.Write(entry.Definition.Section);
            pkg.Write(entry.Definition.Key);
            pkg.Write(entry.GetSerializedValue());
        }

        rpc.Invoke(Rpc, pkg);
    }

    private static void Listen(ZNetPeer peer)
    {
        if (peer is not null)
        {
            peer.m_rpc?.Register<ZPackage>(Rpc, OnConfig);
        }
    }

    private static void Answer(ZNetPeer peer)
    {
        if (peer is not null)
        {
            peer.m_rpc?.Register(AskRpc, rpc => Send(rpc));
        }
    }

    private static void OnConfig(ZRpc rpc, ZPackage pkg)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer())
        {
            return;
        }

        s_fromServer = new ZPackage(pkg.GetArray());
        Apply(s_fromServer);
    }

    // Only what is there: an older or newer copy on the other end carries a different
    // list, and the rest keep their own rather than being reset.
    private static void Apply(ZPackage pkg)
    {
        ConfigFile file = Settings.File;
        if (s_own is null)
        {
            s_own = Settings.Synced.ToDictionary(entry => entry, entry => entry.GetSerializedValue());
        }

        pkg.SetPos(0);
        int received = pkg.ReadInt();
        int applied = 0;

        bool save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        s_applying = true;
        try
        {
            for (int i = 0; i < received; i++)
            {
                ConfigDefinition definition = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                if (!file.ContainsKey(definition))
                {
                    continue;
                }

                ConfigEntryBase entry = file[definition];
                if (Settings.Synced.Contains(entry))
                {
                    if (entry.GetSerializedValue() != value)
                    {
                        entry.SetSerializedValue(value);
                    }

                    applied++;
                }
            }
        }
        finally
        {
            s_applying = false;
            file.SaveOnConfigSet = save;
        }

        ReadOnly(true);
        Refresh();
        BirdheimPlugin.Log.LogInfo($"settings: the server's, {applied} of {received}");
    }

    public static void Restore(bool refresh = true)
    {
        s_fromServer = null;
        if (s_own is null)
        {
            return;
        }

        ConfigFile file = Settings.File;
        bool save = file.SaveOnConfigSet;
        file.SaveOnConfigSet = false;
        s_applying = true;
        try
        {
            foreach (KeyValuePair<ConfigEntryBase, string> remembered in s_own)
            {
                if (remembered.Key.GetSerializedValue() != remembered.Value)
                {
                    remembered.Key.SetSerializedValue(remembered.Value);
                }
            }
        }
        finally
        {
            s_applying = false;
            file.SaveOnConfigSet = save;
        }

        // A save in the visit wrote the server's values: the file gets this player's own back.
        if (save)
        {
            file.Save();
        }

        s_own = null;
        ReadOnly(false);
        if (refresh)
        {
            Refresh();
        }

        BirdheimPlugin.Log.LogInfo("settings: this player's own again");
    }

    // Marks the synced settings read-only for the configuration manager, only where the
    // tag already exists.
    private static void ReadOnly(bool on)
    {
        foreach (ConfigEntryBase entry in Settings.Synced)
        {
            foreach (object tag in entry.Description.Tags ?? Array.Empty<object>())
            {
                AccessTools.Field(tag.GetType(), "ReadOnly")?.SetValue(tag, on ? true : null);
            }
        }
    }

    private static void Refresh()
    {
        GearItems.Ensure();
        BandItem.Ensure();
        HousePiece.Ensure();
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class ZNet_OnNewConnection
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                Answer(peer);
            }
            else
            {
                Listen(peer);
            }
        }
    }

    // Sends the table once the peer is recorded.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    private static class ZNet_RPC_PeerInfo
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer() && __instance.GetPeer(rpc) is not null)
            {
                Send(rpc);
            }
        }
    }

    // Back to this player's own settings every time the world is left.
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class ZNet_OnDestroy
    {
        private static void Prefix()
        {
            Restore();
        }
    }
}
