/*
 * Stores an optional custom name for a storage container in its networked object data and shows it
 * in place of the default name. TryRename checks guard-stone and privacy rules before opening a
 * text prompt, and the nested receiver writes the trimmed name back after taking ownership. Two
 * patches display the name: one rewrites the hover text and appends a rename hint, the other
 * replaces the open container's title.
 */
using HarmonyLib;
using UnityEngine;
using RuneheimCore;

namespace BelveRix
{
    public static class ChestNames
    {
        private const string Key = "rhui_name";

        /// <summary>
        /// Returns an empty string when the container has no valid network view or no name is
        /// stored. Display and the patches treat that value as having no custom name.
        /// </summary>
        public static string Get(Container c)
        {
            var nv = Chests.View(c);
            return nv != null && nv.IsValid() ? nv.GetZDO().GetString(Key, "") : "";
        }

        public static string Display(Container c)
        {
            string n = Get(c);
            return n != "" ? n : Localization.instance.Localize(c.m_name);
        }

        /// <summary>
        /// Guarded containers need access at their position. A private container can be renamed
        /// only by the player who built it, a public one by anyone, and any other privacy setting
        /// is refused.
        /// </summary>
        private static bool MayRename(Container c, Player p)
        {
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, true)) return false;
            if (c.m_privacy == Container.PrivacySetting.Private)
            { var pc = Chests.PieceOf(c); return pc != null && pc.GetCreator() == p.GetPlayerID(); }
            return c.m_privacy == Container.PrivacySetting.Public;
        }

        /// <summary>
        /// Returns false only when there is nothing to rename, so the caller can handle the input
        /// another way. A refusal still returns true after showing the no-access message.
        /// </summary>
        public static bool TryRename(Container c, Player p)
        {
            if (c == null || c.GetComponent<TombStone>() != null || TextInput.instance == null) return false;
            if (!MayRename(c, p)) { p.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
            TextInput.instance.RequestText(new Namer(c), "Name this chest", 32);
            return true;
        }

        private class Namer : TextReceiver
        {
            private readonly Container c;
            public Namer(Container c) { this.c = c; }
            public string GetText() => c != null ? Get(c) : "";
            /// <summary>
            /// Trims the text and cuts it to 32 characters, then claims ownership so this client
            /// may write the value. A blank entry stores an empty string, which reads back as no
            /// custom name.
            /// </summary>
            public void SetText(string text)
            {
                if (c == null) return;
                var nv = Chests.View(c);
                if (nv == null || !nv.IsValid()) return;
                text = (text ?? "").Trim();
                if (text.Length > 32) text = text.Substring(0, 32);
                if (!nv.IsOwner()) nv.ClaimOwnership();
                nv.GetZDO().Set(Key, text);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class Hover
        {
            /// <summary>
            /// Leaves tombstones, empty hover text and no-access text untouched. The rename hint is
            /// appended even when no custom name is set.
            /// </summary>
            private static void Postfix(Container __instance, ref string __result)
            {
                try
                {
                    if (!Qol.RenameOn || string.IsNullOrEmpty(__result)) return;
                    if (__instance.GetComponent<TombStone>() != null) return;
                    if (__result.Contains(Localization.instance.Localize("$piece_noaccess"))) return;

                    string custom = Get(__instance);
                    if (custom != "")
                    {
                        // Only the name on the first line is replaced; any " (...)" suffix and the
                        // later lines stay. For example, "Chest (empty)\n[E] Open" with the name
                        // "Ore" becomes "Ore (empty)\n[E] Open".
                        int nl = __result.IndexOf('\n');
                        string head = nl >= 0 ? __result.Substring(0, nl) : __result;
                        string tail = nl >= 0 ? __result.Substring(nl) : "";
                        int paren = head.IndexOf(" (", System.StringComparison.Ordinal);
                        __result = custom + (paren >= 0 ? head.Substring(paren) : "") + tail;
                    }
                    __result += Localization.instance.Localize("\n[<color=yellow><b>" + Pad.AltUseKeys + "</b></color>] Rename");
                }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class Title
        {
            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    if (!Qol.RenameOn || __instance.m_containerName == null) return;
                    var cur = Chests.Current;
                    if (cur == null) return;
                    string custom = Get(cur);
                    // Assigns only when the text differs, so a label that already shows the name
                    // is not rewritten on every update.
                    if (custom != "" && __instance.m_containerName.text != custom) __instance.m_containerName.text = custom;
                }
                catch (System.Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
