// Stand-in for the game's PlayerController: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public Player m_character;
    public ZNetView m_nview;

    public void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    public float m_mouseSens = 1f;

    // The mouse turns the look (degrees per unit of mouse motion).
    public void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput() || !m_character.TakeInput()) return;
        Vector2 mouse = ZInput.GetMouseDelta();
        if (mouse != Vector2.zero) m_character.SetMouseLook(mouse * m_mouseSens);
    }

    // The movement buttons walk along the look (flat), Run runs, Jump jumps.
    public void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput() || !m_character.TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false);
            return;
        }
        Vector3 input = Vector3.zero;
        if (ZInput.GetButton("Forward")) input.z += 1f;
        if (ZInput.GetButton("Backward")) input.z -= 1f;
        if (ZInput.GetButton("Left")) input.x -= 1f;
        if (ZInput.GetButton("Right")) input.x += 1f;
        Vector3 move = m_character.m_lookYaw * input;
        if (move.sqrMagnitude > 1f) move.Normalize();
        m_character.SetControls(move, ZInput.GetButton("Run"), ZInput.GetButtonDown("Jump") || ZInput.GetButton("Jump"));
    }

    // Whether the local player's body takes the input now: not while the inventory panel has it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        if (InventoryGui.IsVisible()) return false;
        return true;
    }
}
