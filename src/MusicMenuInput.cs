/*
 * Harmony patches that hold back the game's own input while MusicMenu.Blocking is true, which
 * lasts as long as the menu is open and one frame after. The file also adds a pointer hook for the
 * menu's rows.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TALTATO.TotemOfSongs
{
	[HarmonyPatch(typeof(Player), "TakeInput")]
	internal static class PlayerTakeInput_Patch
	{
		private static void Postfix(ref bool __result) { if (MusicMenu.Blocking) __result = false; }
	}
	[HarmonyPatch(typeof(PlayerController), "TakeInput")]
	internal static class ControllerTakeInput_Patch
	{
		private static void Postfix(ref bool __result) { if (MusicMenu.Blocking) __result = false; }
	}
	[HarmonyPatch(typeof(Menu), "Update")]
	internal static class MenuUpdate_Patch
	{
		private static bool Prefix() { return !MusicMenu.Blocking; }
	}
	[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
	internal static class MouseCapture_Patch
	{
		private static void Postfix()
		{
			if (!MusicMenu.IsOpen || !ZInput.IsMouseActive()) return;
			// While the menu is open and the mouse is in use, the cursor is unlocked and shown
			// after the camera sets its capture.
			ZCursor.LockState = CursorLockMode.None;
			ZCursor.Show();
		}
	}
	[HarmonyPatch(typeof(StoreGui), "IsVisible")]
	internal static class StoreVisible_Patch
	{
		private static void Postfix(ref bool __result) { if (MusicMenu.Blocking) __result = true; }
	}

	internal class RowHover : MonoBehaviour, IPointerEnterHandler
	{
		internal int Col;
		internal int Index;
		/// <summary>
		/// Hovering a row moves the menu's cursor to that column and index.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData) { MusicMenu.Hover(Col, Index); }
	}
}
