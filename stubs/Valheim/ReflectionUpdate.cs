// Stand-in for the game's ReflectionUpdate: a plain stand-in (moves the reflection probe to the reference position; nothing is drawn).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    public float m_reflectionHeight = 5f;
    public Vector3 m_probePosition;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update() => UpdateReflection();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReflection()
    {
        if (ZNet.instance == null) return;
        Vector3 center = ZNet.instance.GetReferencePosition();
        m_probePosition = center + Vector3.up * m_reflectionHeight;
        transform.position = m_probePosition;
    }
}
