/*
 * Records the original colours, textures, light colours and particle start colours of registered
 * pieces so they can be recoloured together and restored. Apply tints everything toward one colour
 * scaled by a light factor, or, with a null colour, returns to the recorded originals at that
 * factor. Emission and Emit separately switch the materials' emission keyword and the particles'
 * emission.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TALTATO.TotemOfSongs
{
	internal class Glows
	{
		/// <summary>
		/// When dimParticles is set, a tinted particle colour is also scaled by the brightness of
		/// the system's original start colour, so a faint effect stays faint.
		/// </summary>
		internal Glows(bool dimParticles) { m_dim = dimParticles; }
		private readonly bool m_dim;

		/// <summary>
		/// Indices into ColorProps and MapProps: ColorProps[2] is _EmissionColor and MapProps[1] is
		/// _EmissionMap, the only slots Apply changes on an emission-only material.
		/// </summary>
		private const int EmissionColor = 2;
		private const int EmissionMap = 1;
		private static readonly int[] ColorProps = { Shader.PropertyToID("_Color"), Shader.PropertyToID("_TintColor"), Shader.PropertyToID("_EmissionColor") };
		private static readonly int[] MapProps = { Shader.PropertyToID("_MainTex"), Shader.PropertyToID("_EmissionMap") };

		private class Mat
		{
			internal Material M;
			internal bool EmissionOnly;
			internal Color[] Colors = new Color[ColorProps.Length];
			internal Texture[] Maps = new Texture[MapProps.Length];
		}
		/// <summary>
		/// The light and particle lists run parallel to their colour lists; each Add appends to
		/// both, so index i of one always matches index i of the other.
		/// </summary>
		private readonly List<Mat> m_mats = new List<Mat>();
		private readonly List<Light> m_lights = new List<Light>();
		private readonly List<Color> m_lightColors = new List<Color>();
		private readonly List<ParticleSystem> m_particles = new List<ParticleSystem>();
		private readonly List<ParticleSystem.MinMaxGradient> m_particleColors = new List<ParticleSystem.MinMaxGradient>();

		internal void Add(Material m, bool emissionOnly)
		{
			if (m == null) return;
			Mat e = new Mat { M = m, EmissionOnly = emissionOnly };
			for (int i = 0; i < ColorProps.Length; ++i) if (m.HasProperty(ColorProps[i])) e.Colors[i] = m.GetColor(ColorProps[i]);
			for (int i = 0; i < MapProps.Length; ++i) if (m.HasProperty(MapProps[i])) e.Maps[i] = m.GetTexture(MapProps[i]);
			m_mats.Add(e);
		}
		internal void Add(Light l) { if (l) { m_lights.Add(l); m_lightColors.Add(l.color); } }
		internal void Add(ParticleSystem ps) { if (ps) { m_particles.Add(ps); m_particleColors.Add(ps.main.startColor); } }

		internal void Emission(bool on)
		{
			foreach (Mat e in m_mats)
			{
				if (on) e.M.EnableKeyword("_EMISSION"); else e.M.DisableKeyword("_EMISSION");
			}
		}
		internal void Emit(bool on)
		{
			foreach (ParticleSystem ps in m_particles)
			{
				if (!ps) continue;
				// Only looping systems on active objects are restarted, so one-shot effects are
				// never replayed here.
				if (on && !ps.isEmitting && ps.main.loop && ps.gameObject.activeInHierarchy) ps.Play(true);
				else if (!on && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			}
		}
		internal void Apply(Color? c, float light = 1f)
		{
			foreach (Mat e in m_mats)
			{
				for (int i = 0; i < ColorProps.Length; ++i)
				{
					if (e.EmissionOnly && i != EmissionColor || !e.M.HasProperty(ColorProps[i])) continue;
					Color orig = e.Colors[i];
					// A tint keeps the original's strength: with orig (0.2, 0.5, 0.1), c = (1,
					// 0.35, 0.12) and light 1, k is 0.5 and the result is (0.5, 0.175, 0.06).
					// Without a tint the original is just scaled by light.
					float k = c.HasValue ? orig.maxColorComponent * light : light;
					Color t = c ?? orig;
					e.M.SetColor(ColorProps[i], new Color(t.r * k, t.g * k, t.b * k, orig.a));
				}
				for (int i = 0; i < MapProps.Length; ++i)
				{
					Texture orig = e.Maps[i];
					if (!orig || e.EmissionOnly && i != EmissionMap) continue;
					// With a tint the map is replaced by what Textures.Grey returns, falling back
					// to the original if that is null; without a tint the original is put back.
					Texture grey = c.HasValue ? Textures.Grey(orig, false, 0f) : null;
					e.M.SetTexture(MapProps[i], grey ? grey : orig);
				}
			}
			for (int i = 0; i < m_lights.Count; ++i)
			{
				if (!m_lights[i]) continue;
				Color baseColor = c ?? m_lightColors[i];
				m_lights[i].color = new Color(baseColor.r * light, baseColor.g * light, baseColor.b * light, baseColor.a);
			}
			for (int i = 0; i < m_particles.Count; ++i)
			{
				ParticleSystem ps = m_particles[i];
				if (!ps) continue;
				ParticleSystem.MainModule main = ps.main;
				ParticleSystem.MinMaxGradient orig = m_particleColors[i];
				float alpha = orig.mode == ParticleSystemGradientMode.Color || orig.mode == ParticleSystemGradientMode.TwoColors ? orig.colorMax.a : 1f;
				float f = (m_dim ? Bright(orig) : 1f) * light;
				// With no tint, a light of 1 or more restores the recorded start colour exactly
				// instead of brightening it; below 1 it is darkened through Scaled.
				main.startColor = c.HasValue
					? new ParticleSystem.MinMaxGradient(new Color(c.Value.r * f, c.Value.g * f, c.Value.b * f, alpha))
					: light >= 1f ? orig : Scaled(orig, light);
			}
		}

		private static ParticleSystem.MinMaxGradient Scaled(ParticleSystem.MinMaxGradient g, float k)
		{
			switch (g.mode)
			{
				case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Times(g.color, k));
				case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Times(g.colorMin, k), Times(g.colorMax, k));
				default: return g;
			}
		}
		private static Color Times(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, c.a); }

		/// <summary>
		/// The largest channel of the start colour, or of the gradient sampled at its midpoint; a
		/// missing gradient counts as 1.
		/// </summary>
		private static float Bright(ParticleSystem.MinMaxGradient g)
		{
			switch (g.mode)
			{
				case ParticleSystemGradientMode.Color: return g.colorMax.maxColorComponent;
				case ParticleSystemGradientMode.TwoColors: return g.colorMax.maxColorComponent;
				case ParticleSystemGradientMode.TwoGradients: return g.gradientMax == null ? 1f : g.gradientMax.Evaluate(0.5f).maxColorComponent;
				default: return g.gradient == null ? 1f : g.gradient.Evaluate(0.5f).maxColorComponent;
			}
		}
	}
}
