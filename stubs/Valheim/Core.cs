// Stand-in for the game (Valheim): biomes, hashing, input, cursor, localization and the hover/use interfaces.
//
// HOST-ONLY API:
//   Heightmap.BiomeAt                    the world's biome map (position -> biome); Meadows everywhere by default.
//   ZInput.PressButton(name)             presses a button ("Use", "JoyButtonA", "JoyDPadUp", ...) for the next frame.
//   ZInput.HoldButton(name, held)        holds a button from the next frame until released (down on its first frame).
//   ZInput.PressKey(key)                 presses a key (KeyCode.Escape, ...) for the next frame.
//   ZInput.SetMouseScrollWheel(delta)    turns the wheel by delta for the next frame.
//   ZInput.SetGamepadActive(on)          the pad (on) or the mouse and keyboard (off) is the active device.
//   ZInput.Bindings                      button name -> key text, read by Localization's $KEY_ tokens.
//   Localization.instance.AddWord(k, v)  "$k" localizes to v.  SetLanguage(name) names the selected language.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    /// <summary>Host: the world's biome at a point.</summary>
    public static Func<Vector3, Biome> BiomeAt = p => Biome.Meadows;

    public static Biome FindBiome(Vector3 point)
    {
        return BiomeAt != null ? BiomeAt(point) : Biome.None;
    }
}

public static class BiomeSector
{
    // The biome's name token, as the game shows it once localized.
    public static string GetBiomeName(Heightmap.Biome biome)
    {
        return "$biome_" + biome.ToString().ToLowerInvariant();
    }
}

public static class StringExtensionMethods
{
    // FNV-1a: the same text gives the same number on every run and machine, which saves rely on.
    public static int GetStableHashCode(this string s)
    {
        uint h = 2166136261;
        foreach (char c in s ?? "")
        {
            h = (h ^ c) * 16777619;
        }
        return (int)h;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // A clone is named after its prefab with a "(Clone)" suffix; the prefab name is what precedes it.
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static string GetPrefabName(GameObject go)
    {
        return GetPrefabName(go.name);
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

// Presses are stamped with the frame they belong to, so nothing has to clear them between frames.
public static class ZInput
{
    private static readonly Dictionary<string, int> s_down = new Dictionary<string, int>();
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<KeyCode, int> s_keyDown = new Dictionary<KeyCode, int>();
    private static float s_wheel;
    private static int s_wheelFrame = -1;
    private static bool s_gamepad;

    /// <summary>Host: the key text each button is bound to.</summary>
    public static readonly Dictionary<string, string> Bindings = new Dictionary<string, string>
    {
        { "Use", "E" }, { "JoyUse", "A" }, { "Attack", "Mouse0" }, { "JoyAttack", "RT" }
    };

    public static void PressButton(string name) { s_down[name] = Time.frameCount + 1; }

    public static void HoldButton(string name, bool held)
    {
        if (held && s_held.Add(name))
        {
            s_down[name] = Time.frameCount + 1;
        }
        else if (!held)
        {
            s_held.Remove(name);
        }
    }

    public static void PressKey(KeyCode key) { s_keyDown[key] = Time.frameCount + 1; }

    public static void SetMouseScrollWheel(float delta)
    {
        s_wheel = delta;
        s_wheelFrame = Time.frameCount + 1;
    }

    public static void SetGamepadActive(bool on) { s_gamepad = on; }

    public static bool GetButtonDown(string name)
    {
        return s_down.TryGetValue(name, out int f) && f == Time.frameCount;
    }

    public static bool GetButton(string name)
    {
        return s_held.Contains(name) || GetButtonDown(name);
    }

    public static bool GetKeyDown(KeyCode key)
    {
        return s_keyDown.TryGetValue(key, out int f) && f == Time.frameCount;
    }

    public static float GetMouseScrollWheel() { return s_wheelFrame == Time.frameCount ? s_wheel : 0f; }

    public static bool IsGamepadActive() { return s_gamepad; }

    public static bool IsMouseActive() { return !s_gamepad; }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static bool Visible
    {
        get { return Cursor.visible; }
        set { Cursor.visible = value; }
    }

    public static void Show() { Cursor.visible = true; }

    public static void Hide() { Cursor.visible = false; }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    public void AddWord(string key, string value) { m_words[key.TrimStart('$')] = value; }

    public void SetLanguage(string language) { m_language = language; }

    public string GetSelectedLanguage() { return m_language; }

    // "$word" tokens are replaced from the table and "$KEY_button" by the button's key; an unknown token stays.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            if (text[i] == '$')
            {
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                {
                    end++;
                }
            }
            if (end - i <= 1)
            {
                sb.Append(text[i]);
                i++;
                continue;
            }
            string token = text.Substring(i + 1, end - i - 1);
            string word;
            if (token.StartsWith("KEY_", StringComparison.Ordinal))
            {
                word = GetBoundKeyString(token.Substring(4), true);
            }
            else if (!m_words.TryGetValue(token, out word))
            {
                word = "$" + token;
            }
            sb.Append(word);
            i = end;
        }
        return sb.ToString();
    }

    // With the pad active a button reads through its "Joy" binding when it has one.
    public string GetBoundKeyString(string button, bool emptyNoKeyString = false)
    {
        string key;
        if (ZInput.IsGamepadActive() && ZInput.Bindings.TryGetValue("Joy" + button, out key))
        {
            return key;
        }
        return ZInput.Bindings.TryGetValue(button, out key) ? key : emptyNoKeyString ? "" : button;
    }
}
