using System;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;
using Button = RuneheimCore.RhPad.Button;

namespace BelveRix
{
    // Controller support through Runeheim Core's shared pad layer. A Core without that layer
    // leaves every window without pad support.
    internal static class Pad
    {
        // Set once the Core's pad layer turns out to be missing.
        static bool missing;

        /// <summary>
        /// After the first failure, later calls return at once.
        /// </summary>
        public static void Add(RectTransform root, Func<bool> open, Action back = null)
        {
            if (missing) return;
            try { AddNow(root, open, back); }
            catch (Exception e) { missing = true; Plugin.Log.LogInfo("Controller support needs Runeheim Core 1.3.5 or newer: " + e.GetType().Name); }
        }

        /// <summary>
        /// Kept out of line so a missing RhPad member fails when this small method is compiled and
        /// called. The caller's try/catch then catches it, instead of the whole caller failing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddNow(RectTransform root, Func<bool> open, Action back) =>
            RhPad.Add(root, open, back, null, null);
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool UsingNow() => RhPad.Using;
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool LbNow() => RhPad.Held(Button.LB);

        // Off when the Core lacks the pad layer.
        public static bool Using
        {
            // Any exception turns pad support off for the rest of the session.
            get { if (missing) return false; try { return UsingNow(); } catch { missing = true; return false; } }
        }

        // The pad is in use and LB is held.
        public static bool AltHeld
        {
            get { if (missing) return false; try { return UsingNow() && LbNow(); } catch { missing = true; return false; } }
        }

        // The key hint for the alternate use, pad or keyboard.
        public static string AltUseKeys => Using ? "$KEY_JoyAltKeys + $KEY_JoyUse" : "$KEY_AltPlace + $KEY_Use";
    }
}
