// Stand-in for the game's screens (InventoryGui, Hud, MessageHud, Minimap, Menu, Console, Chat,
// TextInput, ButtonSfx): plain state that the host opens, types into and reads back; nothing
// is drawn.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_containerName;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        var title = new GameObject("container_name");
        title.transform.SetParent(transform, false);
        m_containerName = title.AddComponent<TMP_Text>();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container)
    {
        Hide();
        m_visible = true;
        m_currentContainer = container;
        container?.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer);
    }

    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        m_containerName.text = Localization.instance.Localize(m_currentContainer.GetHoverName());
    }

    // One material row of the crafting panel: its res_amount text shows carried against needed,
    // red while short.
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req?.m_resItem == null) return false;
        int need = req.GetAmount(quality) * craftMultiplier;
        if (need <= 0) return false;
        // Only res_amount is filled in here; the game's version also sets the row's icon and name.
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        amount.text = have + "/" + need;
        amount.color = have >= need ? Color.white : Color.red;
        return true;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    public bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
        var hover = new GameObject("HoverName");
        hover.transform.SetParent(transform, false);
        m_hoverName = hover.AddComponent<TMP_Text>();
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;

    private void Update() { UpdateCrosshair(Player.m_localPlayer, 0f); }

    // The crosshair text: what the player looks at says what it is.
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable h = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public float m_worldSize;
        public bool m_doubleSize;
        public Image m_iconElement;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() { instance = this; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// The game menu: Escape brings it up.
public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !m_visible) Show();
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_open;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_open;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() { instance = this; }
    public bool HasFocus() => m_focused;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// Asks the player for a line of text; the host types it with Enter.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic = "";
    public int m_charLimit;
    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    /// <summary>
    /// The text goes to the receiver without being cut to m_charLimit, which the game's input field
    /// enforces while typing.
    /// </summary>
    public void Enter(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
    }
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_selectSfxPrefab;
    public GameObject m_selectSfxPrefabVibrationOnly;
}
