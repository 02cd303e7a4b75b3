using UnityEngine;

namespace ShadowsOfMidgard;

public static class AIAuthority
{
	public static bool IsAuthoritative(BaseAI ai)
	{
		if (ai == null) return false;

		var zview = ai.GetComponent<ZNetView>();
		// An AI with no ZNetView has no network owner, so authority falls back to whether this
		// process is the server; with no ZNet at all it is false.
		if (zview == null)
		{
			// If there's no ZNetView, assume server authority (singleplayer / server)
			return ZNet.instance != null && ZNet.instance.IsServer();
		}

		return zview.IsOwner();
	}
}
