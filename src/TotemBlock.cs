using HarmonyLib;
using System;
using UnityEngine;

namespace TALTATO.TotemOfSongs;

/// <summary>
/// No Totem of Songs may be placed within the volume of a home totem:
/// placement is blocked while the ghost stands there.
/// </summary>
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class PlacementGhost_Patch
{
	private static GameObject s_ghost;
	private static bool s_isTotem;

	static void Postfix(Player __instance, bool __0)
	{
		try
		{
			var ghost = Refl.PlacementGhost(__instance, out bool valid);
			// Reads the ghost and a flag from the player; when the flag is false or there is no
			// ghost, nothing is checked.
			if (ghost == null || !valid)
				return;
			// The prefab-name lookup is cached per ghost object and redone only when the ghost
			// changes.
			if (ghost != s_ghost)
			{
				s_ghost = ghost;
				s_isTotem = Utils.GetPrefabName(ghost) == Totem.PrefabName;
			}
			if (!s_isTotem || Totem.HomeVolumeAt(ghost.transform.position) == null)
				return;

			Refl.BlockPlacement(__instance);
			// The message is shown only when __0 is true, while placement stays blocked every
			// frame the ghost is inside.
			if (__0)
				__instance.Message(MessageHud.MessageType.TopLeft,
					"No Totem of Songs within the volume of a home totem.");
		}
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem placement", e); }
	}
}

/// <summary>
/// Re-evaluates the totems whenever day turns to night or night to day.
/// </summary>
[HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
internal static class EnvFixedUpdate_Patch
{
	private static bool s_night;
	private static bool s_known;

	static void Postfix()
	{
		bool night = EnvMan.IsNight();
		// s_known makes the first tick always refresh, whatever the time of day.
		if (s_known && night == s_night)
			return;
		s_known = true;
		s_night = night;
		try { Totem.Refresh(); }
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem day/night", e); }
	}
}

/// <summary>
/// Turns an object spawned from a marked ZDO into a totem.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "CreateObject")]
internal static class CreateObject_Patch
{
	static void Postfix(ZDO __0, GameObject __result)
	{
		try
		{
			if (__result != null && Totem.IsMarked(__0))
				Totem.Convert(__result);
		}
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem", e); }
	}
}

/// <summary>
/// Tells the totem when its object goes away, whether destroyed directly
/// or through its ZDO.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Destroy", new Type[] { typeof(GameObject) })]
internal static class SceneDestroy_Patch
{
	static void Prefix(GameObject __0)
	{
		// Prefix, so the object is still intact when the totem is told.
		try { Totem.Gone(__0); }
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem raven", e); }
	}
}

[HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed", new Type[] { typeof(ZDO) })]
internal static class ZDODestroyed_Patch
{
	static void Prefix(ZNetScene __instance, ZDO __0)
	{
		try
		{
			// Resolved before the original runs, while the instance is still registered for this
			// ZDO.
			var view = __instance.FindInstance(__0);
			if (view != null)
				Totem.Gone(view.gameObject);
		}
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem raven", e); }
	}
}
