// Stand-in for the game (Valheim): items, recipes, build pieces, beds, the guard stone's ward, effects, the guide raven and traders.
//
// HOST-ONLY API:
//   Bed.SetOwner(playerID)             makes the bed someone's own.
//   Piece.IsInvalidPlacementHighlighted()  whether the piece (a placement ghost) shows as invalid.
//   An ObjectDB is filled before its Awake: add it to an inactive GameObject, fill m_items and m_recipes, then activate it.
//   A networked prefab carries its ZNetView as its first script, so the others find it valid in their Awake.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        // Scans m_items by name on each call, so items added after Awake are found too; the game
        // looks items up in a table that Awake builds from m_items, keyed by the name's stable
        // hash.
        foreach (GameObject go in m_items)
        {
            if (go != null && go.name == name)
            {
                return go;
            }
        }
        return null;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_variant;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Recipe : ScriptableObject
{
    public bool m_enabled = true;
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    // Pieces standing in the world: a placement ghost, which has no ZDO, is not one.
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    [NonSerialized] private ZNetView m_nview;
    private bool m_invalidPlacement;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.IsValid())
        {
            s_allPieces.Add(this);
        }
    }

    private void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && Vector3.Distance(p, piece.transform.position) <= radius)
            {
                pieces.Add(piece);
            }
        }
    }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public void SetInvalidPlacementHeightlight(bool enabled) { m_invalidPlacement = enabled; }

    public bool IsInvalidPlacementHighlighted() { return m_invalidPlacement; }
}

public class Bed : MonoBehaviour
{
    [NonSerialized] private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public void SetOwner(long uid)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        }
    }
}

// The ward's range marker.
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class WearNTear : MonoBehaviour
{
    public Action m_onDamaged;
}

// The guard stone's ward: on or off in its ZDO, its glow showing it, its shield flashing when the piece is hit.
public class PrivateArea : MonoBehaviour
{
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public float m_hoverOffset;
    public GameObject m_enabledEffect;
    public CircleProjector m_areaMarker;
    public GameObject m_inRangeEffect;
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public EffectList m_flashEffect = new EffectList();
    [NonSerialized] private ZNetView m_nview;
    private readonly HashSet<long> m_permitted = new HashSet<long>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        WearNTear wnt = GetComponent<WearNTear>();
        if (wnt != null)
        {
            wnt.m_onDamaged += OnDamaged;
        }
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
        m_nview.Register("FlashShield", RPC_FlashShield);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_enabledEffect != null)
        {
            m_enabledEffect.SetActive(IsEnabled());
        }
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
    }

    private void OnDamaged()
    {
        if (IsEnabled())
        {
            m_nview.InvokeRPC("FlashShield");
        }
    }

    // Only the ward's creator switches it.
    private void RPC_ToggleEnabled(long sender, long playerID)
    {
        Piece piece = GetComponent<Piece>();
        if (!m_nview.IsOwner() || (piece != null && piece.GetCreator() != playerID))
        {
            return;
        }
        bool on = !IsEnabled();
        m_nview.GetZDO().Set(ZDOVars.s_enabled, on);
        (on ? m_activateEffect : m_deactivateEffect).Create(transform.position, transform.rotation);
    }

    private void RPC_TogglePermitted(long sender, long playerID, string name)
    {
        // The name argument is ignored and the set lives only in this instance, unlike the game,
        // which keeps permitted players and their names in the ward's ZDO.
        if (!m_permitted.Remove(playerID))
        {
            m_permitted.Add(playerID);
        }
    }

    private void RPC_FlashShield(long sender)
    {
        m_flashEffect.Create(transform.position, Quaternion.identity);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Each enabled effect is spawned at the spot, attached to the parent when it asks to be.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID attachTo = default(ZDOID))
    {
        var made = new List<GameObject>();
        // variant and attachTo are ignored here, where the game's EffectList skips an effect whose
        // variant differs from a given one.
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null)
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Where the guide raven appears to tell its text.
public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class Raven : MonoBehaviour
{
    public GameObject m_visual;
    public GameObject m_exclamation;
    public bool m_isMunin;
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
    }

    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();
}
