// Stand-in for the game (Valheim): characters, the local player (biome, keys, hover, use, building), creature AI, the player controller and the camera.
//
// HOST-ONLY API:
//   Character.SetDead(dead)                 kills or revives (a boss's death sets its defeat key).
//   Player: SetIntro(on), SetShelter(on) (also safe in home), SetSafeInHome(on), SetPlayerID(id), AddUniqueKey(key),
//           AddKnownItem(name), AddKnownRecipe(name), AddKnownBiome(biome).
//   Player.SetBuildPiece(piece)             enters build mode with a piece of a piece table (null leaves it).
//   Player.PlacementPoint                   where the build aim lands; the ghost stands there. Press "Attack" to place.
//   Player.HoverText()                      the hover text of what the camera aims at, as the crosshair shows it.
//   BaseAI.SetAlerted(on), BaseAI.SetTarget(character)   a creature's alert and the creature it hunts.
//   The player moves by its transform; the camera aims by GameCamera.instance.transform.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters
    }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    private bool m_dead;

    public Faction GetFaction() { return m_faction; }

    public bool IsDead() { return m_dead; }

    public void SetDead(bool dead)
    {
        m_dead = dead;
        if (dead && !string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace
    }

    public static Player m_localPlayer;

    /// <summary>Host: where the build aim lands.</summary>
    public Vector3 PlacementPoint;

    private readonly HashSet<string> m_knownBiome = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private long m_playerID = 1L;
    private Heightmap.Biome m_currentBiome;
    private bool m_intro;
    private bool m_inShelter;
    private bool m_safeInHome;
    [NonSerialized] private Piece m_buildPiece;
    [NonSerialized] private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] private GameObject m_hovering;
    private float m_lastHoverInteractTime;

    private void Awake()
    {
        m_faction = Faction.Players;
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        Heightmap.Biome biome = Heightmap.FindBiome(transform.position);
        if (biome != m_currentBiome)
        {
            m_currentBiome = biome;
            AddKnownBiome(biome);
        }
        bool input = !IsDead() && TakeInput();
        UpdateHover();
        UpdatePlacement(input);
        UpdateInteract(input);
    }

    // The game's own input goes nowhere while one of its windows is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();
    }

    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }
    public bool InIntro() { return m_intro; }
    public void SetIntro(bool intro) { m_intro = intro; }
    public bool InShelter() { return m_inShelter; }
    public bool IsSafeInHome() { return m_safeInHome; }

    public void SetShelter(bool inShelter)
    {
        m_inShelter = inShelter;
        m_safeInHome = inShelter;
    }

    public void SetSafeInHome(bool safe) { m_safeInHome = safe; }
    public long GetPlayerID() { return m_playerID; }
    public void SetPlayerID(long id) { m_playerID = id; }
    public void AddUniqueKey(string key) { m_uniques.Add(key); }
    public bool HaveUniqueKey(string key) { return m_uniques.Contains(key); }
    public void AddKnownItem(string name) { m_knownMaterial.Add(name); }
    public bool IsMaterialKnown(string name) { return m_knownMaterial.Contains(name); }
    public void AddKnownRecipe(string name) { m_knownRecipes.Add(name); }
    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }

    // Known biomes are kept by their name token.
    public void AddKnownBiome(Heightmap.Biome biome)
    {
        if (biome != Heightmap.Biome.None)
        {
            m_knownBiome.Add(BiomeSector.GetBiomeName(biome));
        }
    }

    // Targeted while an alerted creature hunts this player.
    public bool IsTargeted()
    {
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
        {
            if (ai != null && ai.IsAlerted() && ai.GetTargetCreature() == this)
            {
                return true;
            }
        }
        return false;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // In this stub the message is only printed to the console, and amount and icon are
        // ignored, while the game shows it on its message HUD.
        Console.WriteLine("[message " + type + "] " + Localization.instance.Localize(msg));
    }

    // ---- Hover and use ----

    public string HoverText()
    {
        Hoverable h = m_hovering != null ? Up<Hoverable>(m_hovering) : null;
        return h != null ? h.GetHoverText() : "";
    }

    private void UpdateHover()
    {
        m_hovering = null;
        GameCamera cam = GameCamera.instance;
        if (cam != null && Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out RaycastHit hit, 50f)
            && hit.collider != null && !hit.collider.transform.IsChildOf(transform))
        {
            m_hovering = hit.collider.gameObject;
        }
    }

    // A tap of Use interacts once; while Use is held it interacts again as a hold every 0.2 s.
    private void UpdateInteract(bool input)
    {
        if (!input || m_hovering == null)
        {
            return;
        }
        bool alt = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
        if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
        {
            m_lastHoverInteractTime = Time.time;
            Interact(m_hovering, false, alt);
        }
        else if ((ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) && Time.time - m_lastHoverInteractTime > 0.2f)
        {
            m_lastHoverInteractTime = Time.time;
            Interact(m_hovering, true, alt);
        }
    }

    private void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable i = Up<Interactable>(go);
        if (i != null)
        {
            i.Interact(this, hold, alt);
        }
    }

    // The first script of that kind on the object or above it.
    private static T Up<T>(GameObject go) where T : class
    {
        for (Transform t = go.transform; t != null; t = t.parent)
        {
            foreach (MonoBehaviour b in t.GetComponents<MonoBehaviour>())
            {
                if (b is T found)
                {
                    return found;
                }
            }
        }
        return null;
    }

    // ---- Building ----

    public void SetBuildPiece(Piece piece)
    {
        m_buildPiece = piece;
        if (m_placementGhost != null)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
    }

    private void UpdatePlacement(bool input)
    {
        if (m_buildPiece == null)
        {
            return;
        }
        bool place = input && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace"));
        UpdatePlacementGhost(place);
        if (place && m_placementStatus == PlacementStatus.Valid)
        {
            PlacePiece(m_buildPiece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            return;
        }
        if (m_placementGhost == null)
        {
            // The ghost is a copy of the piece that never joins the network, and the aim passes through it.
            ZNetView.m_forceDisableInit = true;
            try
            {
                m_placementGhost = Instantiate(m_buildPiece.gameObject);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            m_placementGhost.name = m_buildPiece.gameObject.name;
            foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }
        }
        m_placementGhost.transform.position = PlacementPoint;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        // In this stub placement is always Valid, and the ghost simply stands at the host's
        // PlacementPoint. The game instead checks the aimed spot and can report a status such as
        // Invalid, NoBuildZone or PrivateZone, which blocks placing.
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        Piece piece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (piece != null)
        {
            piece.SetInvalidPlacementHeightlight(!valid);
        }
    }

    private void PlacePiece(Piece piece)
    {
        Transform g = m_placementGhost.transform;
        GameObject go = Instantiate(piece.gameObject, g.position, g.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
        }
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    private bool m_alerted;
    [NonSerialized] private Character m_targetCreature;

    public static List<BaseAI> BaseAIInstances
    {
        get { return s_instances; }
    }

    private void Awake() { s_instances.Add(this); }

    private void OnDestroy() { s_instances.Remove(this); }

    public bool IsAlerted() { return m_alerted; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public Character GetTargetCreature() { return m_targetCreature; }
    public void SetTarget(Character target) { m_targetCreature = target; }

    // Creatures of different kinds fight each other; grazing animals fight no one.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        return fa != fb && fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate() { UpdateMouseCapture(); }

    // The mouse steers the camera unless a window is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool window = InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();
        if (window && ZInput.IsMouseActive())
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
    }
}
