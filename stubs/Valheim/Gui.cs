// Stand-in for the game (Valheim): its windows and HUD parts — map, inventory, main menu, store, hotbar, gamepad hints, tooltips.
//
// HOST-ONLY API:
//   InventoryGui.instance.Show() / Hide(),  StoreGui.instance.Show() / Hide(),  Menu.instance.Show() / Hide().
//   Minimap.instance.SetMapMode(Minimap.MapMode.Large) opens the large map (IsOpen); Small closes it.
//   Minimap.instance.AddPin(pos, type, name, save, isChecked) puts a pin on the map.
//   SettingsTooltip.SetTooltip(box) names the tooltip box a setting shows.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    private readonly List<PinData> m_pins = new List<PinData>();
    private MapMode m_mode = MapMode.Small;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }

    /// <summary>
    /// Only the mode is stored; the game's minimap also shows or hides its small and large map
    /// panels when the mode changes.
    /// </summary>
    public void SetMapMode(MapMode mode) { m_mode = mode; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name ?? "", m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        foreach (SpriteData d in m_icons)
        {
            if (d.m_name == type)
            {
                pin.m_icon = d.m_icon;
            }
        }
        m_pins.Add(pin);
        return pin;
    }

}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public TMP_Text m_craftingStationName;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public RectTransform m_crafting;
    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show() { m_visible = true; }

    public void Hide() { m_visible = false; }
}

// The game's main menu, which Escape opens and closes.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_settingsPrefab;
    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show() { m_visible = true; }

    public void Hide() { m_visible = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyMenu"))
        {
            return;
        }
        if (m_visible)
        {
            Hide();
        }
        else if (!InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible())
        {
            Show();
        }
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private bool m_visible;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show() { m_visible = true; }

    public void Hide() { m_visible = false; }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

// The gamepad button hint shown beside a control.
public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

namespace Valheim.SettingsGui
{
    // A setting's tooltip box, shown while the pointer is over the setting.
    public class SettingsTooltip : MonoBehaviour
    {
        [SerializeField] private GameObject m_tooltip;

        /// <summary>Host: the box this tooltip shows.</summary>
        public void SetTooltip(GameObject box) { m_tooltip = box; }
    }
}
