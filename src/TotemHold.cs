/*
 * Tells a quick Use tap from a long hold, for the local player only. Press records the target and
 * start time on the first, non-hold call; later hold calls on the same target run the held action
 * once HoldTime has passed. Update clears the pending press once Use is no longer down and fires
 * the tap only if that came before HoldTime. A HoldTime of zero or less runs the tap, or held when
 * tap is null, right on press.
 */
using System;
using UnityEngine;

namespace TALTATO.TotemOfSongs;

/// <summary>
/// Tells a tap of Use from a hold: a tap runs its action once Use is
/// released, a hold of at least the configured time runs the held action.
/// </summary>
internal static class TotemHold
{
	private static object s_pending;
	private static Action s_tap;
	private static float s_start;

	private static float HoldTime => Plugin.Instance != null ? Plugin.Instance.TotemHoldTime : 0f;

	private static bool UseHeld()
	{
		return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
	}

	internal static void OnInteract(Totem t, Humanoid human, bool hold, bool alt)
	{
		Press(t, human, hold, alt, () => t.Toggle(Player.m_localPlayer), () => MusicMenu.Show(t));
	}

	internal static void Press(object target, Humanoid human, bool hold, bool alt,
		Action tap, Action held)
	{
		if (alt || human != Player.m_localPlayer)
			return;
		if (HoldTime <= 0f)
		{
			if (!hold)
				(tap ?? held)();
			return;
		}
		if (!hold)
		{
			s_pending = target;
			s_tap = tap;
			s_start = Time.time;
			return;
		}
		// Clearing s_pending here keeps Update from also firing the tap when Use is released.
		if (s_pending == target && Time.time - s_start >= HoldTime)
		{
			s_pending = null;
			s_tap = null;
			held();
		}
	}

	internal static void Update()
	{
		if (s_pending == null || UseHeld())
			return;
		var tap = s_tap;
		s_pending = null;
		s_tap = null;
		if (Time.time - s_start >= HoldTime || Player.m_localPlayer == null || tap == null)
			return;
		tap();
	}
}

internal class TotemCrow : MonoBehaviour, Hoverable, Interactable
{
	internal Totem Totem;

	public string GetHoverText()
	{
		var t = Totem;
		if (t == null || !t.IsHome || !transform.IsChildOf(t.transform) || Localization.instance == null)
			return "";
		return "Raven" + Totem.UseKey() + "Hold: Send away";
	}

	public string GetHoverName() { return "Raven"; }
	public float GetHoverOffset() { return 0f; }

	/// <summary>Holding Use sends the raven away.</summary>
	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		var t = Totem;
		if (t == null || !t.IsHome || !transform.IsChildOf(t.transform))
			return false;
		try
		{
			// With a null tap, a short press on the raven does nothing and only a hold sends it
			// away.
			TotemHold.Press(this, user, hold, alt, null, () => t.SendCrow(Player.m_localPlayer));
		}
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem crow", e); }
		return false;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
