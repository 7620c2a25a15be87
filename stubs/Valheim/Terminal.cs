// Stand-in for the game's Terminal: a plain stand-in (console commands by name; a typed line is run by TryRunCommand and its output kept and printed).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool TryParameterInt(int parameter, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            if (Args.Length <= parameter || !int.TryParse(Args[parameter], out int parsed)) return false;
            value = parsed;
            return true;
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            IsCheat = isCheat;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => Action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_initialized;

    // The game's own commands.
    public static void InitTerminal()
    {
        // Only four commands are registered in this stub; the game's terminal registers many more.
        if (s_initialized) return;
        s_initialized = true;
        new ConsoleCommand("spawn", "spawn <prefab> [amount]: raises objects in front of the player", args =>
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (player == null || prefab == null)
            {
                args.Context.AddString(prefab == null ? "missing prefab " + (args.Length > 1 ? args[1] : "") : "no player");
                return;
            }
            args.TryParameterInt(2, out int amount, 1);
            for (int i = 0; i < Mathf.Max(1, amount); i++)
            {
                Vector3 at = player.transform.position + player.transform.forward * 2f + Vector3.up + UnityEngine.Random.insideUnitSphere * (amount > 1 ? 0.5f : 0f);
                // What has no body to fall with (a bush, a chest) is set down on the ground.
                if (prefab.GetComponent<Rigidbody>() == null && ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
                Instantiate(prefab, at, Quaternion.identity);
            }
            args.Context.AddString("spawned " + Mathf.Max(1, amount) + " " + prefab.name);
        }, true);
        new ConsoleCommand("skiptime", "skiptime [gameseconds]: skips ahead in game time (240 s if not given)", args =>
        {
            if (ZNet.instance == null) return;
            double seconds = args.Length > 1 && double.TryParse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double given) ? given : 240.0;
            ZNet.instance.m_netTime += seconds;
            args.Context.AddString("skipped " + seconds + " s of game time");
        }, true);
        new ConsoleCommand("raiseskill", "raiseskill <skill> <amount>: raises a skill of the local player", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetSkills() == null || args.Length < 3 || !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float amount))
            {
                args.Context.AddString("usage: raiseskill <skill> <amount>");
                return;
            }
            player.GetSkills().CheatRaiseSkill(args[1], amount);
        }, true);
        new ConsoleCommand("resetskill", "resetskill <skill>: sets a skill of the local player back to zero", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetSkills() == null || args.Length < 2)
            {
                args.Context.AddString("usage: resetskill <skill>");
                return;
            }
            player.GetSkills().CheatResetSkill(args[1]);
        }, true);
    }

    public readonly List<string> m_chatBuffer = new List<string>();
    public int m_maxLines = 200;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
        Debug.Log("[console] " + text);
    }

    public void Print(string text) => AddString(text);

    // Runs one typed line: the first word names the command (a leading '/' is allowed).
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck and each command's IsCheat flag are ignored in this stub, so cheat
        // commands always run; the game refuses them unless cheats are enabled or the check is
        // skipped.
        InitTerminal();
        if (string.IsNullOrWhiteSpace(text)) return;
        text = text.Trim();
        if (text.StartsWith("/")) text = text.Substring(1);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            try
            {
                command.RunAction(args);
            }
            catch (Exception e)
            {
                AddString("error in " + args[0] + ": " + e.Message);
            }
        }
        else if (!silentFail)
        {
            AddString("unknown command: " + args[0]);
        }
    }
}
