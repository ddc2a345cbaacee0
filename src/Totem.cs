using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TALTATO.TotemOfSongs
{
  // The guardian stone turned into the Totem of Songs. On teal when its home's
  // music covers it, red when it doesn't, grey while nothing is set, off when
  // it has been switched off.
  internal class Totem : MonoBehaviour, Hoverable, Interactable
  {

    // The name the totem is built under. It is saved as the ward, with a mark.
    internal const string PrefabName = "taltato_totemofsongs";
    internal const string WardPrefab = "guard_stone";
    internal const string Name       = "Totem of Songs";
    internal const string Desc       = "Plays your home's music around it. Hold Use for the music menu.";

    const string KMark   = "taltato_songs";
    const string KOn     = "taltato_songs_on";
    const string KPlays  = "taltato_songs_plays";
    const string KDay    = "taltato_songs_day";
    const string KNight  = "taltato_songs_night";
    const string KBuilt  = "taltato_songs_built";
    const string KKind   = "taltato_songs_kind";
    const string KVolume = "taltato_songs_volume";

    // What kind of totem it is. Set in Awake when it is built; old totems stay
    // unknown until they are sorted in Start.
    const int KindUnknown  = 0;
    const int KindHome     = 1;
    const int KindStandard = 2;

    // How loudly this totem is heard, its audio bubble in metres across. Four
    // is the floor, a homestead the top.
    internal const float MinVolume = 4f;
    internal const float MaxVolume = 30f;

    // The bubble a newly built totem starts with.
    internal const float NewVolume = 15f;

    readonly Glows m_tint = new Glows(false);
    float m_shownLight = 1f;

    // The ZDO revision last checked. Update looks twice a second and rechecks
    // only when it has changed.
    uint m_idleRev = uint.MaxValue;
    readonly List<Renderer> m_glowOnly = new List<Renderer>();
    // The renderers' own material copies, which Unity leaves behind with their renderers.
    readonly List<Material> m_copies = new List<Material>();

    GameObject m_glow;
    GameObject m_marker;
    GameObject m_inRange;
    EffectList m_onEffect;
    EffectList m_offEffect;
    float m_hoverOffset;
    internal static readonly List<Totem> All = new List<Totem>();

    static readonly int MainTex = Shader.PropertyToID("_MainTex");
    static readonly int ColorId = Shader.PropertyToID("_Color");

    TotemRaven m_raven;
    float m_crownY = float.MaxValue;
    readonly object m_crown = new object();
    bool m_built;
    bool m_placedHere;

    // Legacy only: working out whether an old standard totem is really a home is
    // a physics search and would run for every one of them in the world, so it
    // is asked once when it appears. New totems are marked when they are built.
    bool m_legacyHome;
    bool m_started;

    ZNetView m_nview;
    bool m_shown;
    bool m_shownOn;
    Color? m_shownColor;
    bool m_idle;
    const float IdleLight = 0.3f;
    float m_nextShow;
    const string SparkName = "spar";
    const float NoteSize = 0.18f;
    const float NoteTilt = 15f; // degrees, either way
    const int NoteTexSize = 64;
    const float BuiltFor = 5f;

    // The vanilla guardian stone on the statue, washed out so the gold reads.
    const float StatueGrey = 0.55f;

    // How far below the statue's top the crown starts, as a share of its height.
    // The top is cloth and the point of the hat; the gold starts below it.
    const float CrownBelowTop = 0.15f;
    Collider[] m_colliders;

    ZDO Z => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    internal bool On => Z != null && Z.GetBool(KOn, true);
    /// <summary>
    /// Any stored value outside 0 to 3 is clamped into the enum's range, so a stored 7 reads as 3.
    /// </summary>
    internal HomePlays Plays => Z != null ? (HomePlays)Mathf.Clamp(Z.GetInt(KPlays, 0), 0, 3) : HomePlays.DayOnly;
    internal string Day => Z != null ? Z.GetString(KDay, "") : "";
    internal string Night => Z != null ? Z.GetString(KNight, "") : "";
    internal uint Revision => Z != null ? Z.DataRevision : 0u;

    internal bool IsHome
    {
      // A stored kind wins. Only while the kind is still unknown does the answer fall back to the
      // legacy result worked out in SortLegacy.
      get => Z != null && Z.GetInt(KKind, KindUnknown) != KindUnknown ? Z.GetInt(KKind, KindUnknown) == KindHome : m_legacyHome;
    }

    // This totem's own bubble, clamped to the range the slider has, whatever
    // was typed into the ZDO.
    internal float Volume => Mathf.Clamp(Z != null ? Z.GetFloat(KVolume, Plugin.Instance != null ? Plugin.Instance.TotemRadius : MaxVolume) : Plugin.Instance != null ? Plugin.Instance.TotemRadius : MaxVolume, MinVolume, MaxVolume);

    void Awake()
    {
      Bind();

      m_nview = GetComponent<ZNetView>();
      if (m_nview == null || !m_nview.IsValid()) return;

      ZDO zdo = m_nview.GetZDO();

      // A nail or a hoe landing before Start runs would read the old prefab and
      // throw away the totem's saved settings, its level and the zone beside it.
      // Start does the same but loses that race, so the conversion lives here.
      if (m_nview.IsOwner() && zdo.GetPrefab() == PrefabName.GetStableHashCode())
      {
        zdo.SetPrefab(WardPrefab.GetStableHashCode());
        zdo.Set(KMark, true);
        // The build time lets JustBuilt tell a freshly placed totem from one loaded from the save.
        if (ZNet.instance != null) zdo.Set(KBuilt, ZNet.instance.GetTime().Ticks);

        // The kind is fixed at build: a home only if the builder is cozy here and no other home is
        // near or in the same home zone; otherwise standard.
        zdo.Set(KKind, Cozy(Player.m_localPlayer) && OtherHome() == null ? KindHome : KindStandard);
        zdo.Set(KVolume, NewVolume);
        zdo.Set(KPlays, (int)HomePlays.Always);
        // m_placedHere is set only on the client that converts the prefab, so only that client
        // switches off neighbours in Start.
        m_built = m_placedHere = true;
      }
    }

    bool JustBuilt()
    {
      ZDO zdo = Z;
      long built = zdo != null ? zdo.GetLong(KBuilt, 0) : 0;
      // True for five seconds after building: 5 × 10,000,000 ticks = 50,000,000 ticks. A zero or
      // missing build time never counts as just built.
      return built > 0 && ZNet.instance != null && ZNet.instance.GetTime().Ticks - built < (long)(BuiltFor * System.TimeSpan.TicksPerSecond);
    }

    void Start()
    {
      if (m_nview == null) m_nview = GetComponent<ZNetView>();
      if (m_nview == null || !m_nview.IsValid()) return;

      // The hover reads the name and description from the Piece.
      Piece piece = GetComponent<Piece>();
      if (piece != null)
      {
        piece.m_name        = Name;
        piece.m_description = Desc;

        // The configured recipe, not whatever the ward costs.
        Piece.Requirement[] recipe = TotemPiece.Cost();
        if (recipe != null) piece.m_resources = recipe;
      }

      // Nothing should read as a wall of protection around it.
      if (m_marker != null) m_marker.SetActive(false);
      if (m_inRange != null) m_inRange.SetActive(false);

      try { SetupLook(); }
      catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem look", e); }

      SortLegacy();

      try { if (IsHome) AddRaven(); }
      catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem raven", e); }

      try { FindCrown(); }
      catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem crown", e); }

      // A totem loaded within five seconds of being built still counts as built, so its raven is
      // not shown arriving as if on an old totem.
      if (!m_built) m_built = JustBuilt();

      // The totem joins All before the first Recheck and SwitchOffOthers, because both OtherHome
      // and SwitchOffOthers only see totems listed there.
      All.Add(this);
      m_started = true;
      Recheck();
      Show(true);

      // A standard totem just put down switches off the others around it.
      if (m_placedHere && !IsHome) SwitchOffOthers(Player.m_localPlayer);
    }

    // Whether an old totem is really a home, worked out once when it appears in
    // the world, which includes a totem built before this was a choice: any bed
    // nearby, and no other home around.
    void SortLegacy()
    {
      ZDO zdo = Z;
      // This runs only once per totem: a kind already stored returns straight away.
      if (zdo == null || zdo.GetInt(KKind, KindUnknown) != KindUnknown) return;

      // Owner 0 means any bed counts, whoever owns it.
      m_legacyHome = BedNear(0) && OtherHome() == null;
      // Only the owner stores the result. Other clients keep the answer locally in m_legacyHome
      // until the owner's value reaches them.
      if (m_nview.IsOwner()) zdo.Set(KKind, m_legacyHome ? KindHome : KindStandard);
    }

    // Another home totem near this one, or in the same home zone.
    Totem OtherHome()
    {
      Plugin p = Plugin.Instance;
      float radius = p != null ? p.TotemRadius : MaxVolume;
      Vector3 p0 = transform.position;

      Vector3 zc;
      float zr;
      // Membership of the home zone is measured flat, on XZ only. The totem-to-totem test below
      // uses full 3D distance.
      bool zone = Plugin.HomeZone(out zc, out zr) && Utils.DistanceXZ(p0, zc) <= zr;

      foreach (Totem t in All)
      {
        if (t == null || t == this || !t.IsHome) continue;

        Vector3 tp = t.transform.position;
        // The radius here is the configured totem radius, not either totem's own volume.
        if (Vector3.Distance(p0, tp) <= radius || zone && Utils.DistanceXZ(tp, zc) <= zr) return t;
      }

      return null;
    }

    // The home whose bubble covers this point, if any: what the music around it
    // is set to.
    internal static Totem HomeVolumeAt(Vector3 pos)
    {
      foreach (Totem t in All)
      {
        if (t == null || !t.IsHome) continue;
        // The first home found in list order wins, not the nearest.
        if (Vector3.Distance(pos, t.transform.position) <= t.Volume) return t;
      }
      return null;
    }

    // The glow, the area marker and the shield sounds are the stone's own prefab
    // parts. Borrow them from the ward rather than writing colours and tuning
    // them by hand, so the totem looks like the stone the player knows. The ward
    // prefab survives the renaming untouched, so the links still point at it.
    void Bind()
    {
      GameObject ward = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WardPrefab) : null;
      PrivateArea pa = ward != null ? ward.GetComponent<PrivateArea>() : null;
      if (pa == null) return;

      // Each part is found by its path under the ward prefab, then looked up under this totem, so
      // it is this totem's own copy rather than the prefab's.
      m_glow      = Same(pa.m_enabledEffect, ward.transform);
      m_marker    = pa.m_areaMarker != null ? Same(pa.m_areaMarker.gameObject, ward.transform) : null;
      m_inRange   = Same(pa.m_inRangeEffect, ward.transform);
      m_onEffect  = pa.m_activateEffect;
      m_offEffect = pa.m_deactivateEffect;
      m_hoverOffset = pa.m_hoverOffset;
    }

    // Whichever object in this totem is the same part as the other object, by
    // where it sits in the hierarchy rather than by reference.
    GameObject Same(GameObject part, Transform root)
    {
      if (part == null) return null;

      string path = PathUnder(part.transform, root);
      if (path == null) return null;

      // An empty path means the part is the ward's root itself, which maps to this totem's own
      // transform.
      Transform t = path.Length == 0 ? transform : transform.Find(path);
      return t != null ? t.gameObject : null;
    }

    // The path from root down to t, or null if t is not under root.
    internal static string PathUnder(Transform t, Transform root)
    {
      if (t == root) return "";

      // For example, t named "c" under "b" under root gives "b/c". A t not under root walks up to
      // null and returns null.
      string path = t.name;
      for (Transform p = t.parent; p != null; p = p.parent)
      {
        if (p == root) return path;
        path = p.name + "/" + path;
      }
      return null;
    }

    void OnDestroy()
    {
      All.Remove(this);
      foreach (Material m in m_copies) Destroy(m);
    }

    // Twice a second, and only when the ZDO has changed: recheck, keep the raven
    // to the totem's kind and show the result.
    void Update()
    {
      // This is throttled to once every half second, whatever the frame rate.
      if (Time.time < m_nextShow || m_nview == null || !m_nview.IsValid()) return;
      m_nextShow = Time.time + 0.5f;

      // Nothing has changed since the last check, so no work is done.
      if (Revision == m_idleRev) return;

      Recheck();
      RavenForKind();
      Show(false);
    }

    // Whether what is set would actually play, which the raven has to know; the
    // menu asks the same thing of PlaysNow the other way round.
    void Recheck()
    {
      // The revision is recorded first, so the next Update skips until the ZDO changes again.
      m_idleRev = Revision;
      m_idle = On && !PlaysNow();
    }

    // Every totem in the world rechecked and shown again.
    internal static void Refresh()
    {
      foreach (Totem t in All)
      {
        if (t == null || t.Z == null) continue;
        t.Recheck();
        t.Show(false);
      }
    }

    // Turning a totem into the home adds the raven, turning one back into a
    // standard totem drops it. Only once the totem has started.
    void RavenForKind()
    {
      bool home = IsHome;
      // Nothing is done when the raven already matches the kind, and nothing before Start has
      // placed the totem.
      if (home == (m_raven != null) || !m_started) return;

      if (!home) { DropRaven(); return; }

      try { AddRaven(); }
      catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem raven", e); }
      if (m_raven == null) return;

      m_raven.Tint(m_shownColor, m_shownLight);
      if (On) m_raven.Come(false);
    }

    void Show(bool force)
    {
      bool on = On;
      bool idle = on && m_idle;
      Color? c = on && Plugin.Instance != null ? Modes.Light(Plugin.Instance.TotemBiome(this)) : null;
      float light = idle ? IdleLight : 1f;

      // The materials are tinted only when the colour or the brightness actually changed, unless
      // forced.
      if (force || !m_shown || c != m_shownColor || light != m_shownLight) Tint(c, light);

      // The raven takes the totem's gleam while it is on.
      if (on && m_raven != null) m_raven.Tint(c, light);

      // Glow, emission and raven arrival are toggled only on the first show or on a change of
      // on/off.
      if (force || !m_shown || on != m_shownOn)
      {
        bool first = !m_shown;
        m_shown = true;
        m_shownOn = on;

        if (m_glow != null) m_glow.SetActive(on);
        m_tint.Emission(on);
        foreach (Renderer r in m_glowOnly) if (r != null) r.enabled = on;

        if (m_raven != null)
          if (on) m_raven.Come(first && !m_built);
          else m_raven.Leave(first);
      }

      if (on) m_tint.Emit(!idle);
    }

    // Whether the mode is satisfied right now, which is all the raven needs and
    // the menu's own test under another name.
    bool PlaysNow()
    {
      // Without an environment manager there is no day or night to test, so an on totem counts as
      // playing.
      if (!On || EnvMan.instance == null) return On;
      return Plugin.HomePlaysNow(Plays, EnvMan.IsNight(), false);
    }

    void SetupLook()
    {
      bool log = Plugin.Instance != null && Plugin.Instance.LogTotem;

      foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
      {
        if (r == null || r is ParticleSystemRenderer) continue;

        Material[] list = r.materials;
        m_copies.AddRange(list);
        // A renderer counts as glow-only when it has materials and every non-null one is a "Glow"
        // material. Any other material clears the flag.
        bool glowOnly = list.Length > 0;

        foreach (Material m in list)
        {
          if (m == null) continue;
          if (log) LogMaterial(r, m);

          if (m.name.IndexOf("Glow", System.StringComparison.OrdinalIgnoreCase) >= 0)
          {
            // Glow materials are only handed to the tint. They are not greyed and do not clear
            // glowOnly.
            m_tint.Add(m, false); // the clone's material is its own copy; the ward's stone is untouched
            continue;
          }

          glowOnly = false;

          if (m.name.IndexOf("Guardstone", System.StringComparison.OrdinalIgnoreCase) >= 0)
          {
            // Emission is switched off and the texture greyed only on the "Guardstone" body
            // material.
            m.DisableKeyword("_EMISSION"); // the ward gleams for protection; this one has none
            Texture tex     = m.HasProperty(MainTex) ? m.GetTexture(MainTex) : null;
            Texture grey    = tex != null ? Textures.Grey(tex, true, 0f) : null; // a copy, so the ward's own is untouched
            if (grey != null) m.SetTexture(MainTex, grey);

            if (m.HasProperty(ColorId))
            {
              m.SetColor(ColorId, new Color(StatueGrey, StatueGrey, StatueGrey, m.GetColor(ColorId).a));
            }
          }
        }

        // Only where a plain renderer reaches it. The glow's halos are particle
        // systems, which the clone's own setup switches off.
        if (glowOnly && (m_glow == null || !r.transform.IsChildOf(m_glow.transform))) m_glowOnly.Add(r);
      }

      // Logging walks the whole hierarchy, twice over. Only worth it once.
      if (log) LogGlow();

      RemoveHalo();
    }

    // Named for whatever part of the ward carried them, so they go whether the
    // glow is one object of its own or one shared with others.
    static readonly string[] HaloNames = new string[] { "flare", "halo", "glow" };

    void RemoveHalo()
    {
      if (m_glow == null) return;

      foreach (Behaviour b in m_glow.GetComponentsInChildren<Behaviour>(true))
      {
        string type = b != null ? b.GetType().Name : "";
        // Matched by type name, so Halo and LensFlare behaviours are found without referencing
        // their types directly.
        if (type == "Halo" || type == "LensFlare") b.enabled = false;
      }

      // The glow's lights follow the totem's tint.
      foreach (Light light in m_glow.GetComponentsInChildren<Light>(true)) m_tint.Add(light);

      foreach (ParticleSystem ps in m_glow.GetComponentsInChildren<ParticleSystem>(true))
      {
        bool halo = false;
        // A particle system counts as a halo if its name contains any of flare, halo or glow, in
        // any case.
        foreach (string h in HaloNames) if (ps.name.IndexOf(h, System.StringComparison.OrdinalIgnoreCase) >= 0) halo = true;

        // The halo is a clone of the light column, so stopping the emitter alone lets its own mesh render
        // on unmoved. The column keeps its emitter; the clone draws nothing at all.
        if (!halo)
        {
          m_tint.Add(ps);
          if (ps.name.IndexOf(SparkName, System.StringComparison.OrdinalIgnoreCase) >= 0)
          {
            try { NoteSpark(ps); }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem notes", e); }
          }
        }
        else { ParticleSystemRenderer haloRenderer = ps.GetComponent<ParticleSystemRenderer>(); if (haloRenderer != null) haloRenderer.enabled = false; }
      }
    }

    // A note is a quaver, a stem and a head, written by Quaver.Texture into the
    // spark's texture itself so it stays within the ward's design. Nothing is
    // read back from the GPU: what is painted is the picture, written before the
    // system ever starts.
    static void NoteSpark(ParticleSystem ps)
    {
      ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
      if (r == null) return;
      if (Plugin.Instance != null && Plugin.Instance.LogTotem) LogSpark(ps, r);

      Texture2D note = Quaver.Texture(new Color32(255, 255, 255, 255), NoteTexSize, true);
      if (note == null) return;

      Material m = r.material;
      // -1 marks a material with no usable texture slot; the note is then skipped.
      int tex    = m != null && m.shader != null ? MainTexOf(m) : -1;
      if (tex == -1) return;

      m.SetTexture(tex, note);
      m.SetTextureScale(tex, Vector2.one);
      m.SetTextureOffset(tex, Vector2.zero);

      r.renderMode = ParticleSystemRenderMode.Billboard;

      // The ward's texture sheet animation cut the note's picture rectangle down
      // to the stone's runes and repeated it forward and back, which a note has
      // no use for and which makes each image appear to move within its frame.
      ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
      sheet.enabled = false;

      // The ward also turned each spark about its roll axis, a layout built for
      // the runes the ward's own sprite looked like.
      ParticleSystem.RotationOverLifetimeModule spin = ps.rotationOverLifetime;
      spin.enabled = false;

      // Speed rotation spun each one for as long as it moved.
      ParticleSystem.RotationBySpeedModule bySpeed = ps.rotationBySpeed;
      bySpeed.enabled = false;

      // No two notes the same size or the same way round: one size for all
      // three axes, and a tilt about the view axis only.
      ParticleSystem.MainModule main = ps.main;
      main.startSize3D = false;
      // Sizes run from 0.18 × 0.7 = 0.126 up to 0.18.
      main.startSize = new ParticleSystem.MinMaxCurve(NoteSize * 0.7f, NoteSize);
      main.startRotation3D = false;
      // The tilt is ±15°, about ±0.262 radians, since startRotation is in radians.
      main.startRotation = new ParticleSystem.MinMaxCurve(-NoteTilt * Mathf.Deg2Rad, NoteTilt * Mathf.Deg2Rad);
    }

    static int MainTexOf(Material m)
    {
      if (m.HasProperty(MainTex)) return MainTex;

      // Without _MainTex, the shader's first texture property is taken as the main one.
      for (int i = 0; i < m.shader.GetPropertyCount(); i++)
        if (m.shader.GetPropertyType(i) == ShaderPropertyType.Texture)
          return m.shader.GetPropertyNameId(i);

      return -1;
    }

    // Everything that decides how the ward's spark draws, to the log: the
    // texture, the render mode and the size curve are what the note must match.
    static void LogSpark(ParticleSystem ps, ParticleSystemRenderer pr)
    {
      ParticleSystem.MainModule main = ps.main;
      Material m = pr.sharedMaterial;
      Texture tex = m != null ? m.mainTexture : null;

      Plugin.Instance.LogInfo(
        "[totem] spark '" + ps.name + "': render " + pr.renderMode + ", material '" + (m != null ? m.name : "none") + "', shader '" + (m != null && m.shader != null ? m.shader.name : "?") + "', texture '" + (tex != null ? tex.name : "none") + "', size " + Range(main.startSize) + " (x" + main.startSizeMultiplier + ", 3D " + main.startSize3D + "), rotation " + Range(main.startRotation) + ", lifetime " + Range(main.startLifetime) + ", speed " + Range(main.startSpeed) + ", scaling " + main.scalingMode + ", max " + main.maxParticles + ", rate " + Range(ps.emission.rateOverTime) + ", sheet " + ps.textureSheetAnimation.enabled + ", size over life " + ps.sizeOverLifetime.enabled + ", spin " + ps.rotationOverLifetime.enabled + ", max screen size " + pr.maxParticleSize);
    }

    static string Range(ParticleSystem.MinMaxCurve c)
    {
      switch (c.mode)
      {
        case ParticleSystemCurveMode.Constant:          return c.constant.ToString("0.###");
        case ParticleSystemCurveMode.TwoConstants:      return c.constantMin.ToString("0.###") + ".." + c.constantMax.ToString("0.###");
        default:                                        return c.mode + " x" + c.curveMultiplier.ToString("0.###");
      }
    }

    // The crown is the statue's, found once and read back on the interactions.
    void AddRaven()
    {
      Bounds b;
      // The raven is placed on top of the statue's bounds, centred on X and Z. Without any statue
      // renderer, no raven is built.
      if (StatueBounds(out b)) m_raven = TotemRaven.Build(transform, new Vector3(b.center.x, b.max.y, b.center.z));
    }

    bool StatueBounds(out Bounds statue)
    {
      statue = new Bounds();
      bool has = false;

      foreach (Renderer r in GetComponentsInChildren<Renderer>())
      {
        if (!r.enabled || r is ParticleSystemRenderer) continue;
        // The glow's renderers are left out, so the bounds cover the statue alone.
        if (m_glow != null && r.transform.IsChildOf(m_glow.transform)) continue;
        if (!has) { statue = r.bounds; has = true; } else statue.Encapsulate(r.bounds);
      }
      return has;
    }

    void FindCrown()
    {
      Bounds statue;
      // For example, a statue 2 m tall whose top is at y = 3 gets its crown from 3 − 0.15 × 2 =
      // 2.7. Without bounds, m_crownY stays at MaxValue and AimOnCrown is always false.
      if (StatueBounds(out statue)) m_crownY = statue.max.y - CrownBelowTop * statue.size.y;

      // Every collider of the totem: the nearest hit along the aim decides
      // whether it lands on the crown.
      m_colliders = GetComponentsInChildren<Collider>();
    }

    bool AimOnCrown()
    {
      GameCamera cam = GameCamera.instance;
      if (cam == null || m_colliders == null || m_crownY == float.MaxValue) return false;

      Ray ray = new Ray(cam.transform.position, cam.transform.forward);
      float nearest = float.MaxValue;
      float hitY = 0f;

      foreach (Collider c in m_colliders)
      {
        if (c == null || !c.enabled) continue;

        RaycastHit hit;
        if (!c.Raycast(ray, out hit, 50f)) continue;
        // Only the nearest hit among the totem's colliders counts, so a lower part in front blocks
        // the crown.
        if (hit.distance >= nearest) continue;

        nearest = hit.distance;
        hitY = hit.point.y;
      }

      // The aim must hit within 50 m, at or above the crown height.
      return nearest < float.MaxValue && hitY >= m_crownY;
    }

    // Held while aiming at the crown: makes this totem the home and demotes any
    // other home around it. Needs the player's own bed near and a cozy place.
    internal void CallCrow(Player p)
    {
      if (p == null || IsHome) return;

      // A bed is checked before coziness, so each failure gets its own message.
      if (!LivesHere(p)) { p.Message(MessageHud.MessageType.Center, "You need your own bed near the totem."); return; }
      if (!Cozy(p)) { p.Message(MessageHud.MessageType.Center, NotCozy); return; }

      Write(z => z.Set(KKind, KindHome));
      // Each demoted home changes its kind, so OtherHome stops returning it and the loop ends once
      // none are left.
      for (Totem o = OtherHome(); o != null; o = OtherHome()) o.Demote(p);

      try { if (m_raven == null) AddRaven(); }
      catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem raven", e); }
      if (m_raven != null) m_raven.Tint(m_shownColor, m_shownLight);

      // Switching on already shows the totem and calls the raven, so Come is called directly only
      // when it was already on.
      if (!On) Switch(true);
      else if (m_raven != null) m_raven.Come(false);
    }

    // Anyone who may edit the home can send the raven away, making it a
    // standard totem again.
    internal void SendCrow(Player p)
    {
      if (p == null || !IsHome) return;
      if (!CanEdit(p)) { p.Message(MessageHud.MessageType.Center, "You need your own bed near the totem."); return; }

      Demote(p);
    }

    void Demote(Player p)
    {
      Write(z => z.Set(KKind, KindStandard));
      DropRaven();
      // A demoted totem that is still on now counts as standard, so it applies the one-totem rule
      // around itself.
      if (On) SwitchOffOthers(p);
    }

    bool Cozy(Player p) => p != null && LivesHere(p) && p.InShelter();

    const string NotCozy = "This place is not cozy enough.";

    void DropRaven()
    {
      if (m_raven == null) return;

      // A raven already away outlives the change: it carries its own tint and
      // stands where it was called, until it is sent for.
      if (m_raven.gameObject.activeSelf) m_raven.Orphan();
      else Object.Destroy(m_raven.gameObject);
      m_raven = null;
    }

    // A raven outlives its totem: when the totem goes, the raven it called is
    // left on its own.
    internal static void Gone(GameObject go)
    {
      Totem t = go != null ? go.GetComponent<Totem>() : null;
      if (t != null && t.m_raven != null) t.m_raven.Orphan();
    }

    // What the ward shows pointing at an area it won. This totem shields nothing.
    internal static void NoGuide(GameObject go)
    {
      foreach (GuidePoint g in go.GetComponentsInChildren<GuidePoint>(true)) Object.DestroyImmediate(g);
    }

    static bool s_loggedGlow;

    // The glow's hierarchy, logged once: every object with its components,
    // lights with their settings and renderers with their material.
    void LogGlow()
    {
      if (s_loggedGlow || m_glow == null || Plugin.Instance == null) return;
      s_loggedGlow = true;

      var sb = new System.Text.StringBuilder("[totem] glow '" + m_glow.name + "':");

      foreach (Transform t in m_glow.GetComponentsInChildren<Transform>(true))
      {
        sb.Append("\n  '" + (PathUnder(t, m_glow.transform) ?? t.name) + "'" + (t.gameObject.activeSelf ? "" : " (inactive)") + ":");

        foreach (Component c in t.GetComponents<Component>())
        {
          if (c == null || c is Transform) continue;
          sb.Append(" " + c.GetType().Name);

          Light light = c as Light;
          if (light != null) sb.Append("(" + light.type + ", range " + light.range + ", intensity " + light.intensity + ", colour " + light.color + ")");

          Renderer r = c as Renderer;
          if (r != null && r.sharedMaterial != null) sb.Append("(" + r.sharedMaterial.name + ")");
        }
      }

      Plugin.Instance.LogInfo(sb.ToString());
    }

    static readonly System.Collections.Generic.HashSet<string> s_logged = new System.Collections.Generic.HashSet<string>();

    // One material's shader, with every colour and texture it has, once. Nothing
    // is changed: this is what found the guardian stone's body to grey.
    internal static void LogMaterial(Renderer r, Material m)
    {
      // Each material name is logged only once per session, across all totems.
      if (m.shader == null || !s_logged.Add(m.name)) return;

      var sb = new System.Text.StringBuilder("[totem] renderer '" + r.name + "', material '" + m.name + "', shader '" + m.shader.name + "':");

      for (int i = 0; i < m.shader.GetPropertyCount(); i++)
      {
        ShaderPropertyType type = m.shader.GetPropertyType(i);
        string name = m.shader.GetPropertyName(i);

        if (type == ShaderPropertyType.Color)        sb.Append(" " + name + "=" + m.GetColor(name));
        else if (type == ShaderPropertyType.Texture) { Texture t = m.GetTexture(name); sb.Append(" " + name + "=" + (t != null ? t.name : "none")); }
      }

      sb.Append(" keywords: " + string.Join(",", m.shaderKeywords));
      Plugin.Instance.LogInfo(sb.ToString());
    }

    void Tint(Color? c, float light)
    {
      m_shownColor = c;
      m_shownLight = light;
      m_tint.Apply(c, light);
    }

    void Write(System.Action<ZDO> w)
    {
      ZDO zdo = Z;
      if (zdo == null) return;
      // Ownership is claimed before writing, so the change is made by the owner and spreads from
      // there.
      m_nview.ClaimOwnership();
      w(zdo);
    }

    internal void SetPlays(HomePlays v) => Write(z => z.Set(KPlays, (int)v));
    internal void SetDay(string id) => Write(z => z.Set(KDay, id ?? ""));
    internal void SetNight(string id) => Write(z => z.Set(KNight, id ?? ""));
    /// <summary>
    /// Rounded first, then clamped: 3.4 becomes 3, then 4; 17.6 becomes 18.
    /// </summary>
    internal void SetVolume(float metres) => Write(z => z.Set(KVolume, Mathf.Clamp(Mathf.Round(metres), MinVolume, MaxVolume)));

    // Anyone may change a standard totem; the home only someone whose own bed
    // is within reach.
    internal bool CanEdit(Player p) => p != null && (!IsHome || LivesHere(p));

    bool LivesHere(Player p) => p != null && BedNear(p.GetPlayerID());

    static readonly List<Piece> s_pieces = new List<Piece>();

    // A bed in the neighbourhood, owned by whoever is standing here, or any bed
    // at all when no owner is given.
    bool BedNear(long owner)
    {
      if (Plugin.Instance == null) return false;

      s_pieces.Clear();
      // Beds are searched within the configured totem radius, not within this totem's volume.
      Piece.GetAllPiecesInRadius(transform.position, Plugin.Instance.TotemRadius, s_pieces);

      foreach (Piece pc in s_pieces)
      {
        Bed bed = pc != null ? pc.GetComponent<Bed>() : null;
        if (bed == null) continue;
        // An owner of 0 accepts any bed; otherwise only a bed whose owner matches the player's ID
        // counts.
        if (owner == 0 || Refl.BedOwner(bed) == owner) return true;
      }
      return false;
    }

    internal void Toggle(Player p)
    {
      if (p == null) return;
      if (!CanEdit(p)) { p.Message(MessageHud.MessageType.Center, "You need your own bed near the totem."); return; }

      bool on = !On;
      Switch(on);
      // Only switching a standard totem on pushes its neighbours off; a home never does.
      if (on && !IsHome) SwitchOffOthers(p);
    }

    void Switch(bool on)
    {
      Write(z => z.Set(KOn, on));
      EffectList fx = on ? m_onEffect : m_offEffect;
      if (fx != null) fx.Create(transform.position, transform.rotation, null, 1f, -1, ZDOID.None);
      Recheck();
      Show(true);
    }

    // "This totem only": at most one totem for the likes of a playground, the
    // rest are switched off as this one is switched on. The homestead sits
    // elsewhere and keeps playing. Two totems only count when their bubbles
    // meet.
    internal void SwitchOffOthers(Player p)
    {
      Plugin plugin = Plugin.Instance;
      // The rule applies only when it is enabled in the config, and never for a home.
      if (plugin == null || !plugin.OneTotemOn || IsHome) return;

      Vector3 p0 = transform.position;
      float bubble = Volume;
      int off = 0;

      foreach (Totem t in All)
      {
        if (t == null || t == this || !t.On || t.IsHome) continue;
        // The bubbles meet when the distance is under the sum of both volumes: two 15 m totems
        // less than 30 m apart.
        if (Vector3.Distance(p0, t.transform.position) >= bubble + t.Volume) continue;

        t.Switch(false);
        off++;
      }

      // One message covers every totem switched off, worded for one or many.
      if (off > 0 && p != null) p.Message(MessageHud.MessageType.TopLeft, off == 1 ? "The other Totem of Songs here is now off." : off + " other Totems of Songs here are now off.");
    }

    // Aimed at the crown of a standard totem, the hover offers the raven;
    // otherwise the switch and the music menu.
    public string GetHoverText()
    {
      if (Z == null || Localization.instance == null) return "";

      string key = UseKey();
      // The crown prompt applies to standard totems only; a home has no raven to call.
      if (!IsHome && AimOnCrown()) return Name + key + "Hold: Call raven";
      return (IsHome ? "Home " : "") + Name + (On ? " (on)" : " (off)") + key + (On ? "Turn off" : "Turn on") + key + "Hold: Music";
    }

    public string GetHoverName() => Name;

    // The use key prompt, localized again only when the language or the input
    // device changes.
    internal static string UseKey()
    {
      Localization l = Localization.instance;
      if (l == null) return "";

      string lang     = l.GetSelectedLanguage();
      bool pad        = ZInput.IsGamepadActive();
      // The prompt is rebuilt only when the language or the gamepad state changes; otherwise the
      // cached string is reused.
      if (s_useKey == null || lang != s_useKeyLang || pad != s_useKeyPad)
      {
        s_useKeyLang = lang;
        s_useKeyPad  = pad;
        s_useKey     = l.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] ");
      }
      return s_useKey;
    }
    static string s_useKey;
    static string s_useKeyLang;
    static bool s_useKeyPad;

    public float GetHoverOffset() => m_hoverOffset;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      try
      {
        // On a home, or when not aiming at the crown, the normal switch and menu handling runs; a
        // held press on a standard totem's crown calls the raven.
        if (IsHome || !AimOnCrown())
          TotemHold.OnInteract(this, user, hold, alt);
        else
          TotemHold.Press(m_crown, user, hold, alt, null,
            () => CallCrow(Player.m_localPlayer));
      }
      catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Warn("totem", e); }

      // Always false, whatever the handler did, and any exception is only logged.
      return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The totem whose music covers the point: the nearest home whose bubble
    // reaches it, else the nearest other totem whose bubble does, else the
    // nearest home in the home zone.
    internal static Totem Playing(Vector3 pos, bool zone, Vector3 center, float zoneRadius, bool onlyOn = true)
    {
      Totem homeNear  = null;
      Totem otherNear = null;
      Totem homeInZone = null;
      float homeNearDist = float.MaxValue, otherNearDist = float.MaxValue, homeInZoneDist = float.MaxValue;

      foreach (Totem t in All)
      {
        if (t == null || onlyOn && !t.On) continue;

        Vector3 tp = t.transform.position;
        float dist = Vector3.Distance(pos, tp);

        if (t.IsHome)
        {
          if (dist <= t.Volume)
          {
            if (dist < homeNearDist) { homeNearDist = dist; homeNear = t; }
          }
          else if (zone && Utils.DistanceXZ(tp, center) <= zoneRadius)
          {
            if (dist < homeInZoneDist) { homeInZoneDist = dist; homeInZone = t; }
          }
        }
        else if (dist <= t.Volume && dist < otherNearDist)
        {
          otherNearDist = dist;
          otherNear = t;
        }
      }

      // Priority runs from a nearest home covering the point, to the nearest standard totem
      // covering it, to the nearest home in the zone. The last is only considered for homes whose
      // own bubble misses the point.
      return homeNear != null ? homeNear : otherNear != null ? otherNear : homeInZone;
    }

    // Swap the stone's own behaviours for the totem's, keeping the stone's area,
    // the protection toggle and the damage effects.
    internal static void Convert(GameObject go)
    {
      PrivateArea pa = go.GetComponent<PrivateArea>();
      // No ward area, or a totem already added, means there is nothing to convert.
      if (pa == null || go.GetComponent<Totem>() != null) return;
      NoGuide(go);

      // Named as a clone of the totem's own prefab.
      go.name = PrefabName + "(Clone)";
      go.AddComponent<Totem>();

      ZNetView nv = go.GetComponent<ZNetView>();
      if (nv != null && nv.IsValid())
      {
        // The ward's RPCs are removed so the totem no longer answers them.
        nv.Unregister("ToggleEnabled");
        nv.Unregister("TogglePermitted");
        nv.Unregister("FlashShield");

        // Switching it on flashes its shield (PrivateArea.Start uses the zdo's
        // enabled flag as its own). The totem's own gleam says it is on, and the
        // shield would otherwise sound for as long as it stands.
        if (nv.IsOwner() && nv.GetZDO().GetBool(ZDOVars.s_enabled, false)) nv.GetZDO().Set(ZDOVars.s_enabled, false);
      }

      WearNTear wnt = go.GetComponent<WearNTear>();
      if (wnt != null && wnt.m_onDamaged != null)
      {
        foreach (System.Delegate d in wnt.m_onDamaged.GetInvocationList())
          if (d.Target == pa) wnt.m_onDamaged -= (System.Action)d;
      }

      Object.DestroyImmediate(pa);
    }

    // A ward that is really a totem: the ward's prefab with the totem's mark in
    // its zdo, so it survives the client's prefab table not knowing the name.
    internal static bool IsMarked(ZDO zdo) => zdo != null && zdo.GetPrefab() == WardPrefab.GetStableHashCode() && zdo.GetBool(KMark, false);
  }
}
