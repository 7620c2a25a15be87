// Stand-in for the game's ZInput: a plain stand-in (named game buttons bound to keys; their state is the engine's key state, which the host sets).
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static ZInput s_instance;
    public static ZInput instance => s_instance ??= new ZInput();

    /// <summary>
    /// The bindings are fixed in this stub and nothing is loaded from saved settings, unlike the
    /// game, where players can remap keys and their choice is kept.
    /// </summary>
    public readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E,
        ["Forward"] = KeyCode.W,
        ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A,
        ["Right"] = KeyCode.D,
        ["Jump"] = KeyCode.Space,
        ["Run"] = KeyCode.LeftShift,
        ["Crouch"] = KeyCode.LeftControl,
        ["Attack"] = KeyCode.Mouse0,
        ["SecondaryAttack"] = KeyCode.Mouse2,
        ["Block"] = KeyCode.Mouse1,
        ["Remove"] = KeyCode.Mouse2,
        ["BuildMenu"] = KeyCode.Mouse1,
        ["AltPlace"] = KeyCode.LeftShift,
        ["Hide"] = KeyCode.R,
        ["Sit"] = KeyCode.X,
        ["AutoRun"] = KeyCode.Q,
        ["Inventory"] = KeyCode.Tab,
        ["Map"] = KeyCode.M,
        ["GP"] = KeyCode.F,
        ["Console"] = KeyCode.F5,
        ["Chat"] = KeyCode.Return,
        ["Escape"] = KeyCode.Escape,
    };

    public static bool m_gamepadActive;

    /// <summary>
    /// In this stub this only reports a flag that the host sets, unlike the game, which decides it
    /// from the device used last.
    /// </summary>
    public static bool IsGamepadActive() => m_gamepadActive;
    public static bool IsNonClassicFunctionality() => false;

    public bool TryGetKey(string name, out KeyCode key) => m_buttons.TryGetValue(name, out key);

    // Host: holds or releases a game button, or taps it within the next frame.
    public static void SetButton(string name, bool down)
    {
        if (instance.TryGetKey(name, out KeyCode key)) Input.SetKey(key, down);
    }

    public static void TapButton(string name)
    {
        if (instance.TryGetKey(name, out KeyCode key)) Input.TapKey(key);
    }

    public static bool GetButton(string name) => instance.TryGetKey(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => instance.TryGetKey(name, out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string name) => instance.TryGetKey(name, out KeyCode key) && Input.GetKeyUp(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    // The key a button is bound to, as the game writes it: mouse buttons as "$button_mouseN" tokens.
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (!m_buttons.TryGetValue(name, out KeyCode key)) return emptyStringOnMissing ? "" : name;
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return "$button_mouse" + (key - KeyCode.Mouse0);
        return key.ToString();
    }
}
