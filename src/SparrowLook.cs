using System;
using UnityEngine;

namespace Birdheim
{
    // Puts a bird's plumage on its renderers (the plug-in's own parts excepted) and sets the
    // sparrow's wingbeat on its animators.
    internal sealed class SparrowLook : MonoBehaviour
    {
        private void Awake()
        {
            ZNetView view = GetComponent<ZNetView>();
            Material plumage = view != null && view.GetZDO() != null ? Sparrow.PlumageOf(view.GetZDO().m_uid) : null;
            if (plumage != null)
            {
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer.name.StartsWith("Birdheim_", StringComparison.Ordinal))
                        renderer.sharedMaterial = plumage;
                }
            }
            foreach (Animator animator in GetComponentsInChildren<Animator>(true))
                animator.speed = Sparrow.WingbeatSpeed;
        }
    }
}
