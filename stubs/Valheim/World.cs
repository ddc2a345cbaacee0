// Stand-in for the game (Valheim): music manager, environments and time of day, zone system with global keys and locations, random events.
//
// HOST-ONLY API:
//   MusicMan.instance.TriggerMusic(name)       plays that named music until called with null or "" (then the game picks again).
//   EnvMan.instance.SetDayFraction(f)          time of day, 0..1 (0.5 noon, 0 midnight); night before 0.25 and after 0.75.
//   EnvMan.instance.SetForceEnvironment(name)  holds that environment (a storm, a dungeon's); "" releases it.
//   ZoneSystem.instance.SetGlobalKey(key) / RemoveGlobalKey(key).
//   RandEventSystem.instance.SetRandomEventByName(name, pos) starts an event of m_events; ResetRandomEvent() ends it.
//   new SoftReference<GameObject>(prefab)      a location's prefab, as ZoneLocation.m_prefab.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's music manager: each frame it decides what plays and sets its source's clip and volume.
public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public bool m_loop = true;
    }

    // The music played while resting safe at home.
    private const string HomeMusic = "home";

    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    [NonSerialized] private AudioSource m_musicSource;
    [NonSerialized] private NamedMusic m_currentMusic;
    [NonSerialized] private string m_triggered;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.playOnAwake = false;
        m_musicSource.loop = true;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void TriggerMusic(string name) { m_triggered = name; }

    private void Update()
    {
        NamedMusic want = FindMusic(WantedMusic());
        if (want != m_currentMusic)
        {
            m_currentMusic = want;
            if (want != null && want.m_clips.Length > 0)
            {
                m_musicSource.clip = want.m_clips[UnityEngine.Random.Range(0, want.m_clips.Length)];
                m_musicSource.loop = want.m_loop;
                m_musicSource.Play();
            }
            else
            {
                m_musicSource.Stop();
                m_musicSource.clip = null;
            }
        }
        if (m_currentMusic != null)
        {
            m_musicSource.volume = m_currentMusic.m_volume * m_masterMusicVolume;
        }
    }

    // A triggered music first, then an event's, the environment's own (a dungeon's), home, and last the biome's.
    private string WantedMusic()
    {
        if (!string.IsNullOrEmpty(m_triggered))
        {
            return m_triggered;
        }
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
        if (ev != null && !string.IsNullOrEmpty(ev.m_forceMusic))
        {
            return ev.m_forceMusic;
        }
        EnvMan env = EnvMan.instance;
        string music = env != null ? env.GetEnvironmentMusic(false) : null;
        if (!string.IsNullOrEmpty(music))
        {
            return music;
        }
        Player p = Player.m_localPlayer;
        if (p != null && p.IsSafeInHome() && FindMusic(HomeMusic) != null)
        {
            return HomeMusic;
        }
        return env != null ? env.GetEnvironmentMusic(true) : null;
    }

    private NamedMusic FindMusic(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        foreach (NamedMusic m in m_music)
        {
            if (m != null && m.m_name == name)
            {
                return m;
            }
        }
        return null;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public string m_musicMorning = "";
    public string m_musicEvening = "";
    public string m_musicDay = "";
    public string m_musicNight = "";
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
    public string m_musicMorning = "";
    public string m_musicEvening = "";
    public string m_musicDay = "";
    public string m_musicNight = "";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    private float m_dayFraction = 0.5f;
    private string m_forceEnv = "";
    [NonSerialized] private EnvSetup m_currentEnv;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The environment follows a forced one, else the first of the biome the player stands in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        EnvSetup env = string.IsNullOrEmpty(m_forceEnv) ? null : GetEnv(m_forceEnv);
        if (env == null)
        {
            Player p = Player.m_localPlayer;
            BiomeEnvSetup b = GetBiomeEnvSetup(Heightmap.FindBiome(p != null ? p.transform.position : Vector3.zero));
            env = b != null && b.m_environments.Count > 0 ? GetEnv(b.m_environments[0].m_environment) : null;
        }
        m_currentEnv = env;
    }

    public static bool IsNight()
    {
        float f = instance != null ? instance.m_dayFraction : 0.5f;
        return f < 0.25f || f > 0.75f;
    }

    public void SetDayFraction(float fraction) { m_dayFraction = Mathf.Repeat(fraction, 1f); }

    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; }

    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }

    private EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup e in m_environments)
        {
            if (e != null && e.m_name == name)
            {
                return e;
            }
        }
        return null;
    }

    private BiomeEnvSetup GetBiomeEnvSetup(Heightmap.Biome biome)
    {
        foreach (BiomeEnvSetup b in m_biomes)
        {
            if (b != null && b.m_biome == biome)
            {
                return b;
            }
        }
        return null;
    }

    // The current environment's own music for the time of day, or its biome's.
    internal string GetEnvironmentMusic(bool biome)
    {
        if (!biome)
        {
            EnvSetup e = m_currentEnv;
            return e != null ? ForTime(e.m_musicMorning, e.m_musicDay, e.m_musicEvening, e.m_musicNight) : null;
        }
        Player p = Player.m_localPlayer;
        BiomeEnvSetup b = p != null ? GetBiomeEnvSetup(p.GetCurrentBiome()) : null;
        return b != null ? ForTime(b.m_musicMorning, b.m_musicDay, b.m_musicEvening, b.m_musicNight) : null;
    }

    // Morning is the first twentieth of the day after dawn, evening the last before dusk.
    private string ForTime(string morning, string day, string evening, string night)
    {
        float f = m_dayFraction;
        return IsNight() ? night : f < 0.3f ? morning : f > 0.7f ? evening : day;
    }
}

// A prefab loaded on demand: Asset is null until Load.
public class SoftReference<T> where T : UnityEngine.Object
{
    private readonly T m_source;
    private T m_loaded;

    public SoftReference(T asset) { m_source = asset; }

    public T Asset
    {
        get { return m_loaded; }
    }

    public void Load() { m_loaded = m_source; }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name); }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public string m_forceMusic = "";
    [NonSerialized] public Vector3 m_pos;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    [NonSerialized] private RandomEvent m_activeEvent;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public RandomEvent GetActiveEvent() { return m_activeEvent; }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        foreach (RandomEvent e in m_events)
        {
            if (e != null && e.m_name == name)
            {
                m_activeEvent = e;
                e.m_pos = pos;
                return;
            }
        }
    }

    public void ResetRandomEvent() { m_activeEvent = null; }
}

// A location's own music emitter: the AudioSource beside it plays the location's track.
public class MusicLocation : MonoBehaviour
{
}

// A place that plays a named music while the player is inside it.
public class MusicVolume : MonoBehaviour
{
    public string m_musicName = "";
}
