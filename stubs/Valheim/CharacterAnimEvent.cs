// Stand-in for the game's CharacterAnimEvent: a plain replacement written for the Birdheim example and tests.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_time;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void LateUpdate() => CustomLateUpdate(Time.deltaTime);

    // The animation's own late step: its clock runs on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate(float deltaTime)
    {
        m_time += deltaTime;
    }
}
