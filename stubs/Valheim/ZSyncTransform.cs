// Stand-in for the game's ZSyncTransform: a plain stand-in (the owner writes the object's position and rotation into its ZDO; others read them back).
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
        }
        else
        {
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
        }
    }
}
