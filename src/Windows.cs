/*
 * Builds and runs a single on-screen window that lets the player tick which items a machine takes
 * from and puts into nearby chests, cycle its chest range, and, in an advanced view, pick specific
 * chests for each direction. Open closes any existing window, lays out the simple or advanced view
 * on a wood panel, themes it, registers it with Pad and blocks game input; Close and OnDestroy
 * clear the static instance and release the input block. Each checkbox stores a getter, so Update
 * can resync it twice a second. Update also closes the window on Esc, death, or moving more than 6
 * m from the machine. Keys checks a rebindable BepInEx shortcut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BelveRix
{
    /// <summary>
    /// Window for a machine: which items it moves from and into nearby chests,
    /// the chest range, and which chests it uses.
    /// </summary>
    public class MachineWindow : MonoBehaviour
    {
        /// <summary>
        /// The one open window, shared through static members; Open always closes the previous one
        /// first, so there is never more than one.
        /// </summary>
        private static MachineWindow instance;
        /// <summary>
        /// Machine whose settings every row reads and writes through Machines; also the point used
        /// for chest distances and the 6 m leave check.
        /// </summary>
        private MonoBehaviour machine;

        private const float W = 760f;
        private const float RowH = 40f;
        private const float ColW = 320f;   // text area per column
        /// <summary>
        /// Checkbox column centres, measured from the panel centre, for the advanced view; Foot
        /// also uses TakeX as the Close and Back button width.
        /// </summary>
        private const float TakeX = 180f;  // take column, centred
        private const float StoreX = 290f; // store column, centred

        /// <summary>
        /// Every toggle made by Box, paired with the getter for its real state, so Update can
        /// correct it.
        /// </summary>
        private readonly List<(Toggle box, Func<bool> get)> boxes = new List<(Toggle, Func<bool>)>();
        /// <summary>
        /// Starts at 0, so the first Update resyncs at once.
        /// </summary>
        private float nextSync;

        public static bool IsOpen => instance != null;

        /// <summary>
        /// Closing first lets the Advanced and Back buttons swap views by reopening for the same
        /// machine.
        /// </summary>
        public static void Open(MonoBehaviour m, bool advanced = false)
        {
            Close();
            var parent = GUIManager.CustomGUIFront;
            // Without a GUI or a machine nothing is shown and input stays unblocked.
            if (parent == null || m == null || GUIManager.Instance == null) return;

            var go = new GameObject("BelveRix_Machine [RuneheimTheme]", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent.transform, false);
            rt.SetAsLastSibling();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Give the panel a starting height; Panel() resizes it to fit.
            rt.sizeDelta = new Vector2(W, 400f);

            // The instance and machine must be set before building, because the builders read the
            // machine field.
            instance = go.AddComponent<MachineWindow>();
            instance.machine = m;
            // A failed build is logged, and Close destroys the half-built window and releases
            // input.
            try { if (advanced) instance.BuildAdvanced(rt); else instance.Build(rt); }
            catch (Exception e) { Plugin.Log.LogWarning("Automation window: " + e); Close(); return; }
            // One pass after the layout settles, so themed rows can never be left at their defaults.
            try { RuneheimCore.RhTheme.ThemeMe(go); } catch (Exception e) { RhSafe.Swallowed(e); }
            // Capturing this window makes Pad's condition turn false once it is closed or replaced
            // by a newer window.
            MachineWindow me = instance;
            Pad.Add(rt, () => instance != null && instance == me, Close);
            GUIManager.BlockInput(true);
        }

        public static void Close()
        {
            if (instance == null) return;
            // Destroy takes effect later, so by the time OnDestroy runs the instance no longer
            // points here and input is not released twice.
            Destroy(instance.gameObject);
            instance = null;
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Resizes the host to the final height, then adds a centred wood panel of the same size
        /// that parents all widgets.
        /// </summary>
        private RectTransform Panel(RectTransform host, float h)
        {
            host.sizeDelta = new Vector2(W, h);
            return GUIManager.Instance.CreateWoodpanel(host, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, W, h).GetComponent<RectTransform>();
        }

        private void Build(RectTransform host)
        {
            var inputs = Machines.Inputs(machine);
            var outputs = Machines.Outputs(machine);
            int rows = Mathf.Max(1, Mathf.Max(inputs.Count, outputs.Count));
            // title + hint + header, rows, range row, buttons
            float h = 150f + rows * RowH + 70f + 56f + 110f;
            var win = Panel(host, h);

            // Content is laid out from the top edge down; nothing reaches the button.
            float y = h / 2f - 44f; // first line sits just under the title bar
            Label(win, Machines.Name(machine), 26, new Vector2(0, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter, width: W - 100f, bold: true);
            y -= 32f;
            Label(win, "Ticked items are moved automatically every few seconds.", 15, new Vector2(0, y), Muted, TextAnchor.MiddleCenter, width: W - 100f);
            y -= 48f;

            // The take column spans -330 to -10 and the put column 20 to 340, so their text
            // centres are -170 and 180.
            float colTake = -330f;
            float colPut = 20f;

            Label(win, "TAKE FROM CHESTS", 16, new Vector2(colTake + ColW / 2f, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, width: ColW);
            Label(win, "PUT INTO CHESTS", 16, new Vector2(colPut + ColW / 2f, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, width: ColW);
            y -= RowH;
            // Remembered so the put column starts on the same row as the take column.
            float top = y;

            // Only the take column shows a placeholder; an empty put column stays blank.
            if (inputs.Count == 0)
                Label(win, "Nothing goes in by hand.", 15, new Vector2(colTake + ColW / 2f, y), Muted, TextAnchor.MiddleLeft, width: ColW);
            foreach (var d in inputs) { ItemRow(win, d, true, colTake, y); y -= RowH; }
            y = top;
            foreach (var d in outputs) { ItemRow(win, d, false, colPut, y); y -= RowH; }

            // The range row sits below the taller column, with a 16-unit gap.
            y = top - rows * RowH - 16f;
            Label(win, "Chest range", 17, new Vector2(colTake + 100f, y), Color.white, TextAnchor.MiddleLeft, width: 200f);
            // Declared before assignment so the click handler can reach the button to relabel it.
            Button rangeBtn = null;
            rangeBtn = Btn(win, RangeText(), new Vector2(colTake + StoreX, y), 170f, 34f, () =>
            {
                float r = Machines.GetRange(machine);
                // Picks the first preset above the current range, wrapping to the first one: 15
                // becomes 20, a value of 12 becomes 15, and 30 finds nothing (-1) and becomes 5.
                int i = Array.FindIndex(Ranges, v => v > r + 0.1f);
                Machines.SetRange(machine, Ranges[i < 0 ? 0 : i]);
                var lbl = rangeBtn.GetComponentInChildren<Text>();
                if (lbl != null) lbl.text = RangeText();
            });
            y -= 54f;

            // Local copy, so the handler hands over the machine itself rather than reading it from
            // this window, which Open closes.
            var m = machine;
            Btn(win, "Advanced management", new Vector2(0, y), 260f, RowH, () => Open(m, advanced: true));

            Foot(win, h, back: false);
        }

        private void BuildAdvanced(RectTransform host)
        {
            var inputs = Machines.Inputs(machine);
            var outputs = Machines.Outputs(machine);
            // At most 12 chests within 30 m, kept in the order Chests.Nearby returns.
            var chests = Chests.Nearby(machine.transform.position, 30f).Take(12).ToList();
            // Example: 4 chests give h = 220 + 160 + 110 = 490; no chests still reserve one row.
            float h = 220f + Mathf.Max(1, chests.Count) * RowH + 110f;
            var win = Panel(host, h);

            float y = h / 2f - 44f;
            float nameX = -330f;

            Label(win, Machines.Name(machine) + "  -  Advanced", 26, new Vector2(0, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter, width: W - 100f, bold: true);
            y -= 32f;
            Label(win, "Choose which chests this machine takes from and stores into.", 15, new Vector2(0, y), Muted, TextAnchor.MiddleCenter, width: W - 100f);
            y -= 48f;

            Label(win, "CHEST", 16, new Vector2(nameX + ColW / 2f, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft, width: ColW);
            // A column header appears only when the machine has items in that direction, matching
            // the flags passed to ChestRow.
            if (inputs.Count > 0)
                Label(win, "TAKE FROM", 16, new Vector2(TakeX, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter, width: 110f);
            if (outputs.Count > 0)
                Label(win, "STORE INTO", 16, new Vector2(StoreX, y), GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter, width: 110f);
            y -= 28f;
            Label(win, "Nothing ticked in a column = any chest in range.", 14,
                new Vector2(nameX + 330f, y), Muted, TextAnchor.MiddleLeft, width: W - 100f);
            y -= RowH;

            if (chests.Count == 0)
                Label(win, "No chests nearby.", 15, new Vector2(nameX + ColW / 2f, y), Muted, TextAnchor.MiddleLeft, width: ColW);
            // ChestRow can skip an invalid chest, but y still moves down, leaving that row empty.
            foreach (var c in chests) { ChestRow(win, c, nameX, y, inputs.Count > 0, outputs.Count > 0); y -= RowH; }

            Foot(win, h, back: true);
        }

        private void Foot(RectTransform win, float h, bool back)
        {
            var m = machine;
            // Buttons sit 46 above the bottom edge; Close moves right to +100 when Back takes
            // -100.
            float by = -h / 2f + 46f;
            Btn(win, "Close", new Vector2(back ? 100 : 0, by), TakeX, 44f, Close);
            if (back)
                Btn(win, "Back", new Vector2(-100f, by), TakeX, 44f, () => Open(m, false));
        }

        /// <summary>
        /// Example: a range of 15 reads "&lt;  15 m  &gt;".
        /// </summary>
        private string RangeText() => "<  " + Mathf.RoundToInt(Machines.GetRange(machine)) + " m  >";

        private void ItemRow(RectTransform parent, ItemDrop d, bool input, float x, float y)
        {
            // The prefab name is the key stored in the machine's take or put list.
            string prefab = d.name;
            // Icon, so the ticks are recognisable at a glance.
            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(parent, false);
            var img = iconGo.AddComponent<Image>();
            img.sprite = d.m_itemData.GetIcon();
            img.preserveAspect = true;
            img.raycastTarget = false;
            // Within a column the icon sits at x+14 and the checkbox at x+50, and the label is
            // centred at x+190 with width 240, so it spans x+70 to x+310.
            Place(img.rectTransform, new Vector2(x + 14f, y), new Vector2(28f, 28f));

            Box(parent, x + 50f, y, () => Machines.Get(machine, input).Contains(prefab),
                v => Machines.Set(machine, input, prefab, v));
            Label(parent, Localization.instance.Localize(d.m_itemData.m_shared.m_name), 16,
                new Vector2(x + 70f + 120f, y), Color.white, TextAnchor.MiddleLeft, width: ColW - 80f);
        }

        private void ChestRow(RectTransform parent, Container c, float x, float y, bool take, bool store)
        {
            var view = Chests.View(c);
            // Chests without a valid network object are skipped; the ZDOID is the id that chest
            // links are saved under.
            if (view == null || !view.IsValid()) return;
            ZDOID id = view.GetZDO().m_uid;
            float dist = Vector3.Distance(c.transform.position, machine.transform.position);
            string title = $"{ChestNames.Display(c)}  -  {dist:0} m  ({c.GetInventory().NrOfItems()} stacks)";
            // With x = -330, w = 450 and the label centre at -105, so the title ends at 120,
            // before the take column at 180.
            float w = 120f - x;
            Label(parent, title, 16, new Vector2(x + w / 2f, y), Color.white, TextAnchor.MiddleLeft, width: w);
            if (take)
                Box(parent, TakeX, y, () => Machines.Links(machine, true).Contains(id),
                    v => Machines.SetLink(machine, true, id, v));
            if (store)
                Box(parent, StoreX, y, () => Machines.Links(machine, false).Contains(id),
                    v => Machines.SetLink(machine, false, id, v));
        }

        private void Box(RectTransform parent, float cx, float y, Func<bool> get, Action<bool> set)
        {
            var tog = GUIManager.Instance.CreateToggle(parent, 28f, 28f);
            Place((RectTransform)tog.transform, new Vector2(cx, y), new Vector2(28f, 28f));
            var t = tog.GetComponent<Toggle>();
            // Setting the state without notifying means only a click by the player calls set.
            t.SetIsOnWithoutNotify(get());
            t.onValueChanged.AddListener(v => set(v));
            boxes.Add((t, get));
        }

        // widgets
        private static Button Btn(RectTransform parent, string text, Vector2 pos, float w, float h, Action click)
        {
            var go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, w, h);
            var b = go.GetComponent<Button>();
            // Clears the button's select sounds.
            if (go.TryGetComponent<ButtonSfx>(out var sfx)) { sfx.m_selectSfxPrefab = null; sfx.m_selectSfxPrefabVibrationOnly = null; }
            b.onClick.AddListener(() => click());
            return b;
        }

        private static Text Label(RectTransform parent, string text, int size, Vector2 pos, Color color,
            TextAnchor anchor, float width, bool bold = false)
        {
            var go = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                pos, bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                size, color, true, Color.black, width, size + 12, false);
            var t = go.GetComponent<Text>();
            t.alignment = anchor;
            // Labels ignore raycasts so they never catch clicks meant for toggles or buttons.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// With centred anchors and pivot, pos is an offset from the parent's centre, the same
        /// system Label and Btn use.
        /// </summary>
        private static void Place(RectTransform r, Vector2 pos, Vector2 size)
        {
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
        }

        // Esc closes, and leaving the machine or dying closes too.
        private void Update()
        {
            // Keep the toggles honest: rows rebuild behind an open window.
            if (Time.unscaledTime >= nextSync)
            {
                // Unscaled time keeps the resync running when the game's time scale is zero.
                nextSync = Time.unscaledTime + 0.5f;
                foreach (var (tog, get) in boxes)
                    if (tog != null && tog.isOn != get()) tog.SetIsOnWithoutNotify(get());
            }

            var p = Player.m_localPlayer;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // The Esc frame is made public before closing; its -10 start never equals a real
                // frame count.
                EscapeFrame = Time.frameCount;
                Close();
            }
            else if (machine == null || p == null || p.IsDead() ||
                     Vector3.Distance(p.transform.position, machine.transform.position) > 6f)
            {
                Close();
            }
        }

        private void OnDestroy()
        {
            // Only the current window clears the shared state, which also covers destruction that
            // did not go through Close.
            if (instance == this) { instance = null; GUIManager.BlockInput(false); }
        }

        private static readonly Color Muted = new Color(0.78f, 0.75f, 0.7f, 0.85f);
        /// <summary>
        /// Must stay in ascending order for the range button's cycling to work.
        /// </summary>
        private static readonly float[] Ranges = { 5f, 10f, 15f, 20f, 30f };

        /// <summary>Frame in which Esc closed the window.</summary>
        public static int EscapeFrame = -10;
    }

    /// <summary>Keyboard shortcuts through BepInEx' KeyboardShortcut, so rebinding works.</summary>
    public static class Keys
    {
        public static bool Down(KeyboardShortcut k)
        {
            // An unbound shortcut (no main key) never fires.
            if (k.MainKey == KeyCode.None) return false;
            // True when the main key went down this frame and every modifier is held; a shortcut
            // with no modifiers needs only the main key.
            return Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
        }
    }
}
