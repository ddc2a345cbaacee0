using System;
using UnityEngine;

namespace TALTATO.TotemOfSongs;

/// <summary>
/// Placeable song beacon built from a copy of Valheim's Guard Stone, with its
/// ward behaviour removed, and added to the hammer's build pieces.
/// </summary>
internal static class TotemPiece
{
	private static GameObject s_prefab;
	private static Transform s_holder;
	private static Piece.Requirement[] s_cost;
	private static bool s_warned;

	/// <summary>
	/// Runs from both the ZNetScene and ObjectDB Awake postfixes, so it must be idempotent: every
	/// add below checks for an existing entry first.
	/// </summary>
	internal static void TryRegister()
	{
		var scene = ZNetScene.instance;
		var db = ObjectDB.instance;
		// Returns quietly until both singletons exist and items are loaded; the other Awake will
		// call again.
		if (scene == null || db == null || db.m_items.Count == 0)
			return;

		var ward = scene.GetPrefab(Totem.WardPrefab);
		var hammer = db.GetItemPrefab("Hammer");
		var drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
		var table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;

		s_cost = null; // fetched fresh: a newer ObjectDB holds new item instances
		if (ward == null || table == null || Cost() == null)
		{
			// Warns only once per session, however often registration is retried and fails.
			if (!s_warned && Plugin.Instance != null)
				Plugin.Instance.Warn("totem", new InvalidOperationException("ward, hammer or materials not found: no Totem of Songs"));
			s_warned = true;
			return;
		}

		// The prefab is built once and reused across scenes; only its cost and the lists it joins
		// are refilled.
		if (s_prefab == null)
			s_prefab = Build(ward);
		else if (s_prefab.GetComponent<Piece>() != null)
			s_prefab.GetComponent<Piece>().m_resources = Cost();
		if (!scene.m_prefabs.Contains(s_prefab))
			scene.m_prefabs.Add(s_prefab);
		// Also indexes the prefab by the stable hash of its name so lookups by hash find it, not
		// just the prefab list.
		var named = Refl.NamedPrefabs(scene);
		if (named != null)
			named[StringExtensionMethods.GetStableHashCode(Totem.PrefabName)] = s_prefab;
		if (!table.m_pieces.Contains(s_prefab))
			table.m_pieces.Add(s_prefab);
	}

	/// <summary>10 Stone, 1 Surtling core and 1 Greydwarf eye from the live ObjectDB.</summary>
	internal static Piece.Requirement[] Cost()
	{
		// Cached until TryRegister clears it; a null result is never cached, so a failed lookup
		// retries next time.
		if (s_cost != null)
			return s_cost;
		var db = ObjectDB.instance;
		if (db == null)
			return null;
		var names = new[] { "Stone", "SurtlingCore", "GreydwarfEye" };
		var amounts = new[] { 10, 1, 1 };
		var reqs = new Piece.Requirement[names.Length];
		for (int i = 0; i < names.Length; i++)
		{
			var go = db.GetItemPrefab(names[i]);
			var drop = go != null ? go.GetComponent<ItemDrop>() : null;
			// Any missing material yields no cost at all rather than a partial one, which stops
			// registration.
			if (drop == null)
				return null;
			reqs[i] = new Piece.Requirement { m_resItem = drop, m_amount = amounts[i], m_recover = true };
		}
		return s_cost = reqs;
	}

	private static GameObject Build(GameObject ward)
	{
		if (s_holder == null)
		{
			var holder = new GameObject("TALTATO_TotemOfSongs_Prefabs");
			// The holder is inactive, so the copied ward never runs Awake or Start as a live
			// object while it serves as a prefab.
			holder.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(holder);
			s_holder = holder.transform;
		}

		var go = UnityEngine.Object.Instantiate(ward, s_holder, false);
		go.name = Totem.PrefabName;

		var area = go.GetComponent<PrivateArea>();
		if (area != null)
		{
			// Only children of the copy are destroyed; a marker or effect living elsewhere belongs
			// to the original ward.
			if (area.m_areaMarker != null && area.m_areaMarker.transform.IsChildOf(go.transform))
				UnityEngine.Object.DestroyImmediate(area.m_areaMarker.gameObject);
			if (area.m_inRangeEffect != null && area.m_inRangeEffect.transform.IsChildOf(go.transform))
				UnityEngine.Object.DestroyImmediate(area.m_inRangeEffect);
			// The ward component goes after its marker and effect, whose references are read from
			// it.
			UnityEngine.Object.DestroyImmediate(area);
		}

		Totem.NoGuide(go);
		go.AddComponent<Totem>();

		var piece = go.GetComponent<Piece>();
		if (piece != null)
		{
			piece.m_name = Totem.Name;
			piece.m_description = Totem.Desc;
			piece.m_resources = Cost();
		}
		return go;
	}
}

[HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAwake_Patch
{
	static void Postfix()
	{
		try { TotemPiece.TryRegister(); }
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem", e); }
	}
}

/// <summary>Items and pieces are only wired up once ObjectDB is loaded.</summary>
[HarmonyLib.HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwake_Patch
{
	static void Postfix()
	{
		try { TotemPiece.TryRegister(); }
		catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem", e); }
	}
}
