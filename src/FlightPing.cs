using UnityEngine;

namespace Birdheim
{
	// Marks the point under the crosshair and shares it as a ping through
	// the game's chat.
	internal static class FlightPing
	{
		// How far the ping looks.
		private const float Reach = 1500f;
		// The terrain march: two metres at a time, then a binary search.
		private const float Step = 2f;

		public static void Ping(Camera camera)
		{
			Player player = Player.m_localPlayer;
			if (camera == null || player == null || ZRoutedRpc.instance == null)
			{
				return;
			}
			if (!Where(camera.transform.position, camera.transform.forward, out Vector3 point))
			{
				BirdheimPlugin.Log.LogInfo("ping: nothing under the crosshair");
				return;
			}
			ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", new object[]
			{
				point,
				3,
				UserInfo.GetLocalUser(),
				""
			});
			BirdheimPlugin.Log.LogInfo(string.Format("ping at {0:F0}, {1:F0}, {2:F0}, {3:F0} m off", point.x, point.y, point.z, Vector3.Distance(camera.transform.position, point)));
		}

		/// <summary>The first point the ray meets: the sea surface, a solid
		/// object or the terrain; false when nothing is within Reach</summary>
		public static bool Where(Vector3 from, Vector3 direction, out Vector3 point)
		{
			direction.Normalize();
			float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
			float hitDistance = Reach;
			if (Physics.Raycast(from, direction, out RaycastHit hit, Reach, Perches.SolidMask, QueryTriggerInteraction.Ignore))
			{
				hitDistance = hit.distance;
			}
			if (from.y > sea && direction.y < -0.0001f)
			{
				float drop = (sea - from.y) / direction.y;
				if (drop < hitDistance)
				{
					point = from + direction * drop;
					return true;
				}
			}
			if (hitDistance < Reach)
			{
				point = hit.point;
				return true;
			}
			// Nothing struck: march over the generated terrain, or the water.
			WorldGenerator land = WorldGenerator.instance;
			if (land != null)
			{
				for (float distance = Step; distance <= Reach; distance += Step)
				{
					Vector3 probe = from + direction * distance;
					if (!(probe.y > Mathf.Max(land.GetHeight(probe.x, probe.z), sea)))
					{
						float low = distance - Step;
						float high = distance;
						for (int i = 0; i < 8; i++)
						{
							float middle = 0.5f * (low + high);
							Vector3 middlePoint = from + direction * middle;
							if (middlePoint.y > Mathf.Max(land.GetHeight(middlePoint.x, middlePoint.z), sea))
							{
								low = middle;
							}
							else
							{
								high = middle;
							}
						}
						point = from + direction * high;
						return true;
					}
				}
			}
			point = default;
			return false;
		}
	}
}
