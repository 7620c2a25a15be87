// Stand-in for the game's ZSyncTransform: a plain stand-in (the owner writes the object's position, rotation and its body's velocity into its ZDO; others read them back).
using UnityEngine;

/// <summary>
/// Each LateUpdate the ZNetView's owner writes the transform and the Rigidbody's velocities into
/// the ZDO, and every other copy reads them back.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;

    private ZNetView m_nview;
    private Rigidbody m_body;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
            if (m_body != null && zdo.GetVec3(ZDOVars.s_bodyVelocity, Vector3.zero) != m_body.linearVelocity) zdo.Set(ZDOVars.s_bodyVelocity, m_body.linearVelocity);
            if (m_body != null && zdo.GetVec3(ZDOVars.s_bodyAVelocity, Vector3.zero) != m_body.angularVelocity) zdo.Set(ZDOVars.s_bodyAVelocity, m_body.angularVelocity);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
            if (m_body == null) return;
            m_body.linearVelocity = zdo.GetVec3(ZDOVars.s_bodyVelocity, Vector3.zero);
            m_body.angularVelocity = zdo.GetVec3(ZDOVars.s_bodyAVelocity, Vector3.zero);
        }
    }
}
