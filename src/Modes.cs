/*
 * Decides which music modes each biome offers and turns a chosen soundtrack into a per-biome mode,
 * falling back to an offered mode when the requested one is unavailable. It also holds a fixed
 * colour per biome, handed out as alpha-adjusted copies or normalised to full brightness as a
 * light colour, and the display labels for the mode, soundtrack and play-time enums.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TALTATO.TotemOfSongs
{
	internal static class Modes
	{
		/// <summary>
		/// Only the Mistlands offer CreepyMix and only the Ashlands drop Dramatic; every other
		/// biome gets Common.
		/// </summary>
		private static readonly BiomeMode[] Mist = { BiomeMode.Vanilla, BiomeMode.Silent, BiomeMode.SilentNight, BiomeMode.SilentDay, BiomeMode.Dramatic, BiomeMode.CreepyMix };
		private static readonly BiomeMode[] Common = { BiomeMode.Vanilla, BiomeMode.Silent, BiomeMode.SilentNight, BiomeMode.SilentDay, BiomeMode.Dramatic };
		private static readonly BiomeMode[] Ash = { BiomeMode.Vanilla, BiomeMode.Silent, BiomeMode.SilentNight, BiomeMode.SilentDay };

		internal static BiomeMode[] For(Heightmap.Biome b)
		{
			if (b == Heightmap.Biome.Mistlands) return Mist;
			if (b == Heightmap.Biome.AshLands) return Ash;
			return Common;
		}

		/// <summary>
		/// The order in which the play-time choices are shown and indexed.
		/// </summary>
		internal static readonly HomePlays[] PlaysOrder = { HomePlays.Always, HomePlays.DayOnly, HomePlays.NightOnly, HomePlays.DayNight };

		private static readonly Dictionary<Heightmap.Biome, Color> Palette = new Dictionary<Heightmap.Biome, Color>
		{
			{ Heightmap.Biome.Meadows,     new Color(0.16f, 0.32f, 0.10f) },
			{ Heightmap.Biome.BlackForest, new Color(0.08f, 0.13f, 0.34f) },
			{ Heightmap.Biome.Swamp,       new Color(0.33f, 0.07f, 0.13f) },
			{ Heightmap.Biome.Mountain,    new Color(0.08f, 0.32f, 0.38f) },
			{ Heightmap.Biome.Plains,      new Color(0.40f, 0.26f, 0.10f) },
			{ Heightmap.Biome.Mistlands,   new Color(0.30f, 0.23f, 0.42f) },
			{ Heightmap.Biome.AshLands,    new Color(0.24f, 0.24f, 0.24f) },
			{ Heightmap.Biome.DeepNorth,   new Color(0.16f, 0.28f, 0.46f) },
			{ Heightmap.Biome.Ocean,       new Color(0.04f, 0.22f, 0.26f) }
		};

		internal static BiomeMode Clamp(Heightmap.Biome b, BiomeMode m)
		{
			// A mode that is not offered becomes SilentDay if it was CreepyMix, otherwise Silent:
			// Dramatic in the Ashlands gives Silent, and CreepyMix in the Meadows gives SilentDay.
			return Array.IndexOf(For(b), m) >= 0 ? m : m == BiomeMode.CreepyMix ? BiomeMode.SilentDay : BiomeMode.Silent;
		}

		internal static string Label(BiomeMode m)
		{
			switch (m)
			{
				case BiomeMode.SilentNight: return "Silent night";
				case BiomeMode.SilentDay: return "Silent day";
				case BiomeMode.CreepyMix: return "Creepy mix";
				default: return m.ToString();
			}
		}
		internal static string Label(Soundtrack s)
		{
			switch (s)
			{
				case Soundtrack.SilentNight: return "Silent night";
				case Soundtrack.SilentDay: return "Silent day";
				default: return s.ToString();
			}
		}
		internal static string Label(HomePlays p)
		{
			switch (p)
			{
				case HomePlays.DayOnly: return "Day only";
				case HomePlays.NightOnly: return "Night only";
				case HomePlays.DayNight: return "Day/Night";
				default: return p.ToString();
			}
		}

		internal static Dictionary<Heightmap.Biome, Color> Shades(float alpha)
		{
			Dictionary<Heightmap.Biome, Color> result = new Dictionary<Heightmap.Biome, Color>();
			// Each call builds a new dictionary, so callers may change their copy without touching
			// Palette.
			foreach (KeyValuePair<Heightmap.Biome, Color> kv in Palette) result[kv.Key] = new Color(kv.Value.r, kv.Value.g, kv.Value.b, alpha);
			return result;
		}

		internal static Color? Light(Heightmap.Biome b)
		{
			if (b == Heightmap.Biome.AshLands) return new Color(1f, 0.35f, 0.12f);
			Color c;
			if (!Palette.TryGetValue(b, out c)) return null;
			// Normalises so the strongest channel is 1: Meadows (0.16, 0.32, 0.10) gives (0.5, 1,
			// 0.3125). Biomes missing from Palette, or an all-zero colour, give null.
			float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
			return max > 0f ? new Color(c.r / max, c.g / max, c.b / max) : (Color?)null;
		}
		internal static BiomeMode Remixed(Heightmap.Biome b)
		{
			return b == Heightmap.Biome.Swamp ? BiomeMode.SilentDay
				: b == Heightmap.Biome.Mistlands ? BiomeMode.CreepyMix
				: b == Heightmap.Biome.Ocean ? BiomeMode.Dramatic
				: BiomeMode.Silent;
		}

		internal static BiomeMode Of(Soundtrack s, Heightmap.Biome b)
		{
			switch (s)
			{
				case Soundtrack.Vanilla: return BiomeMode.Vanilla;
				case Soundtrack.Silent: return BiomeMode.Silent;
				case Soundtrack.SilentNight: return BiomeMode.SilentNight;
				case Soundtrack.SilentDay: return BiomeMode.SilentDay;
				case Soundtrack.Dramatic: return Clamp(b, BiomeMode.Dramatic);
				// Any other soundtrack, Remixed among them, takes its per-biome choice from
				// Remixed; only Dramatic is clamped, since the Ashlands do not offer it.
				default: return Remixed(b);
			}
		}
	}
}
