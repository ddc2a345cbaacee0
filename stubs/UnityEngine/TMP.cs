// Stand-in for the game engine's text package (TextMeshPro): texts as settings, and the dropdown with its option list.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, MidlineLeft, Midline, MidlineRight
    }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public partial class TMP_Asset : ScriptableObject { }
    public partial class TMP_FontAsset : TMP_Asset
    {
        public Material material;
    }

    public partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool richText = true;

        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public void SetText(string sourceText) { text = sourceText; }
        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        // The text without its rich-text tags, as it reads on screen.
        public string GetParsedText() => richText ? Regex.Replace(m_text, "<[^>]*>", "") : m_text;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    // The list it shows is a copy of the template with one copy of the item per option; picking an item
    // sets the value (with the event) and hides the list.
    public partial class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }

        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }

        public RectTransform template;
        public TMP_Text captionText;
        public TMP_Text itemText;
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> m_Options = new List<OptionData>();
        private int m_value;
        [NonSerialized] private GameObject m_list;

        public List<OptionData> options { get { return m_Options; } set { m_Options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public int value { get { return m_value; } set { Set(value, true); } }
        public void SetValueWithoutNotify(int input) { Set(input, false); }
        public bool IsExpanded => m_list != null;
        // Host-only: the open list, while it is shown.
        public GameObject listObject => m_list;

        /// <summary>
        /// With no options, any value is stored unclamped and the caption refreshes, unlike
        /// TextMeshPro's dropdown, which ignores a set while the option list is empty.
        /// </summary>
        private void Set(int v, bool notify)
        {
            if (m_Options.Count > 0) v = Mathf.Clamp(v, 0, m_Options.Count - 1);
            if (v == m_value) return;
            m_value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(m_value);
        }

        public void RefreshShownValue()
        {
            OptionData d = m_value >= 0 && m_value < m_Options.Count ? m_Options[m_value] : null;
            if (captionText != null) captionText.text = d != null && d.text != null ? d.text : "";
        }

        public void AddOptions(List<OptionData> list) { m_Options.AddRange(list); RefreshShownValue(); }
        public void AddOptions(List<string> list) { foreach (string s in list) m_Options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions() { m_Options.Clear(); m_value = 0; RefreshShownValue(); }

        /// <summary>
        /// Unlike TextMeshPro, no blocker is made behind the list, so a click outside does not
        /// close it. The item is found as a Toggle rather than a dropdown-item component, and the
        /// list is not positioned or faded in.
        /// </summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || IsExpanded || template == null) return;
            GameObject list = Object.Instantiate(template.gameObject, template.parent, false);
            list.name = "Dropdown List";
            Toggle item = null;
            string textPath = itemText != null ? PathUnder(itemText.transform, template) : null;
            Transform tt = textPath != null ? list.transform.Find(textPath) : null;
            if (tt != null) item = tt.GetComponentInParent<Toggle>(true);
            if (item == null) item = list.GetComponentInChildren<Toggle>(true);
            if (item == null)
            {
                Object.DestroyImmediate(list);
                return;
            }
            string itemTextPath = textPath != null ? PathUnder(tt, item.transform) : null;
            for (int i = 0; i < m_Options.Count; i++)
            {
                GameObject row = Object.Instantiate(item.gameObject, item.transform.parent, false);
                row.name = "Item " + i + ": " + (m_Options[i].text ?? "");
                row.SetActive(true);
                Transform label = itemTextPath != null ? row.transform.Find(itemTextPath) : null;
                TMP_Text t = label != null ? label.GetComponent<TMP_Text>() : row.GetComponentInChildren<TMP_Text>(true);
                if (t != null) t.text = m_Options[i].text ?? "";
                var toggle = row.GetComponent<Toggle>();
                toggle.onValueChanged = new Toggle.ToggleEvent();
                toggle.group = null;
                toggle.SetIsOnWithoutNotify(i == m_value);
                int index = i;
                toggle.onValueChanged.AddListener(on => OnSelectItem(index));
            }
            item.gameObject.SetActive(false);
            m_list = list;
            list.SetActive(true);
        }

        private void OnSelectItem(int index)
        {
            value = index;
            Hide();
        }

        /// <summary>
        /// The list is destroyed at once, where TextMeshPro fades it out and destroys it after a
        /// short delay.
        /// </summary>
        public void Hide()
        {
            if (m_list == null) return;
            DropList();
            Select();
        }

        private void DropList()
        {
            GameObject list = m_list;
            m_list = null;
            if (list != null) Object.DestroyImmediate(list);
        }

        private static string PathUnder(Transform t, Transform root)
        {
            if (t == root) return "";
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                if (p == root) return path;
                path = p.name + "/" + path;
            }
            return null;
        }

        public virtual void OnPointerClick(PointerEventData eventData) { Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { Show(); }

        internal override void OnEngineDisable() { DropList(); base.OnEngineDisable(); }
    }
}
