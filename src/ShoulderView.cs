using UnityEngine;

namespace Birdheim
{
    // Where the shoulder is, for anyone who does not own the bird.
    //
    // While the bird's ZDO says it sits on its owner's shoulder, this client poses it at the
    // owner's seat itself, scaled to the species' shoulder size, instead of following the synced
    // transform. While it is aboard a ship, it is held at its stored spot on that ship.
    internal sealed class ShoulderView : MonoBehaviour
    {
        private ZNetView m_nview;
        private ZSyncTransform m_sync;
        private Species m_kind;
        private float m_readTimer;
        private float m_scale = 1f;

        private bool m_on;
        private bool m_right;
        private long m_owner;
        private Player m_player;

        // The ship the bird is aboard, with its local position and yaw relative to that ship.
        private ZDOID m_shipId = ZDOID.None;
        private Transform m_ship;
        private Vector3 m_shipAt;
        private float m_shipYaw;

        public static void Attach(GameObject bird)
        {
            if (bird != null && bird.GetComponent<ShoulderView>() == null)
            {
                bird.AddComponent<ShoulderView>();
            }
        }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_sync = GetComponent<ZSyncTransform>();
            m_kind = Species.Of(gameObject) ?? Species.Crow;
        }

        private void OnDestroy()
        {
            Release();
        }

        private void LateUpdate()
        {
            if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() || GetComponent<Companion>() != null)
            {
                Release();
                return;
            }

            m_readTimer -= Time.deltaTime;
            if (m_readTimer <= 0f)
            {
                m_readTimer = 0.2f;
                ZDO zdo = m_nview.GetZDO();
                m_on = zdo.GetBool("Birdheim_shoulder", false);
                m_right = zdo.GetBool("Birdheim_shoulderRight", false);
                m_owner = zdo.GetLong("Birdheim_owner", 0L);
                if (m_player == null || m_player.GetPlayerID() != m_owner)
                {
                    m_player = FindPlayer(m_owner);
                }

                ZDOID ship = zdo.GetZDOID("Birdheim_ship");
                if (ship != m_shipId || m_ship == null)
                {
                    m_shipId = ship;
                    GameObject found = ship != ZDOID.None && ZNetScene.instance != null
                        ? ZNetScene.instance.FindInstance(ship)
                        : null;
                    m_ship = found != null ? found.transform : null;
                }
                m_shipAt = zdo.GetVec3("Birdheim_shipAt", Vector3.zero);
                m_shipYaw = zdo.GetFloat("Birdheim_shipYaw", 0f);
            }

            // Aboard a ship: held at its stored spot, turning with the ship.
            if (!m_on && m_shipId != ZDOID.None && m_ship != null)
            {
                if (m_sync != null && m_sync.enabled)
                {
                    m_sync.enabled = false;
                }
                if (m_scale != 1f)
                {
                    m_scale = 1f;
                    transform.localScale = Vector3.one;
                }
                transform.SetPositionAndRotation(
                    m_ship.TransformPoint(m_shipAt),
                    Quaternion.Euler(0f, m_ship.eulerAngles.y + m_shipYaw, 0f));
                return;
            }

            bool worn = m_on && m_player != null;

            if (m_sync != null && m_sync.enabled == worn)
            {
                m_sync.enabled = !worn;
            }

            float want = worn ? m_kind.ShoulderScale : 1f;
            m_scale = Mathf.MoveTowards(m_scale, want, Time.deltaTime * 2f);
            transform.localScale = Vector3.one * m_scale;

            if (!worn)
            {
                return;
            }

            transform.SetPositionAndRotation(
                Companion.Seat(m_player, m_right, out Quaternion rot),
                rot);
        }

        private static Player FindPlayer(long id)
        {
            if (id == 0)
            {
                return null;
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == id)
                {
                    return p;
                }
            }
            return null;
        }

        private void Release()
        {
            if (m_sync != null && !m_sync.enabled)
            {
                m_sync.enabled = true;
            }
            if (m_scale != 1f)
            {
                m_scale = 1f;
                transform.localScale = Vector3.one;
            }
        }
    }
}
