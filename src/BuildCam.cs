/*
 * Lets the local player leave their body standing and fly a detached camera around a nearby
 * crafting station to place, hover and remove build pieces. A toggle key handled after
 * Player.Update calls Enable, which picks the nearest station in range and seeds yaw and pitch
 * from the player's eye. While Active, the camera update is replaced by Fly and Terrain, player
 * movement input is blocked, and Player.Update is replaced by hotbar, hide and placement handling.
 * Station range checks and maximum place distance are widened so that building still works from
 * the camera. The static fields are shared by all patches, and Disable resets them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using RuneheimCore;

namespace BelveRix
{
    // Build near a crafting station from a detached camera.
    public static class BuildCam
    {

        public static bool Active { get; private set; }
        /// <summary>
        /// Only this layer is tested, so the camera's collision checks see terrain and nothing
        /// else.
        /// </summary>
        private static readonly int TerrainMask = LayerMask.GetMask("terrain");
        private static float yaw, pitch;
        private static CraftingStation station;
        /// <summary>
        /// Last camera position whose Clearance sphere was free of terrain, used by Terrain as a
        /// fallback. It is meaningful only while haveSafe is true.
        /// </summary>
        private static Vector3 lastSafe;
        private static bool haveSafe;
        /// <summary>
        /// Radius of the sphere Terrain keeps clear of the ground around the camera.
        /// </summary>
        private const float Clearance = 0.4f;
        /// <summary>
        /// Reads the game's static list of every crafting station, which Nearest scans.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations = RhSafe.StaticFieldRef<List<CraftingStation>>(typeof(CraftingStation), "m_allStations");
        private static readonly MethodInfo mUpdatePlacement = AccessTools.Method(typeof(Player), "UpdatePlacement");
        private static readonly MethodInfo mTakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly string[] Hotbar = { "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8" };
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        /// <summary>
        /// Calls the game's private Player.TakeInput by reflection. It returns false if the method
        /// was not found or the call throws, so every check that uses it fails toward doing
        /// nothing.
        /// </summary>
        private static bool TakeInput(Player p)
        {
            try { return mTakeInput != null && (bool)mTakeInput.Invoke(p, null); }
            catch { return false; }
        }

        /// <summary>
        /// Requires the master, freecam and server freecam settings to be on, no other build camera
        /// to be present, and the POV handover not to be flying its own camera.
        /// </summary>
        public static bool Allowed =>
            Qol.Master.Value && Qol.Freecam.Value && Qol.ServerFreecam.Value
            && !OtherBuildCam && !PovFlies;

        private static bool PovFlies =>
            PovHandover.Freecam;

        private static bool? other;
        /// <summary>
        /// Probed on the first read only: the nullable field caches the answer, so the plugin table
        /// is checked and the warning is logged at most once per session.
        /// </summary>
        public static bool OtherBuildCam
        {
            get
            {
                if (other == null)
                {
                    string hit = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Azumatt.BuildCameraCHE") ? "Build Camera (Azumatt)"
                               : AccessTools.TypeByName("RunicBuildCamera.Integration.BuildCameraRuntime") != null ? "Runic Build Camera" : null;
                    other = hit != null;
                    if (hit != null) Plugin.Log.LogWarning($"{hit} is installed: Runeheim freecam building is off until it's removed.");
                }
                return other.Value;
            }
        }

        // The station's build range, or the server's freecam range if that is larger.
        private static float Range(CraftingStation s) =>
            Mathf.Max(s.m_rangeBuild, Qol.ServerFreecamRange.Value);

        /// <summary>
        /// Squared distance on the ground plane, ignoring height. Callers compare it against a
        /// squared range, so no square root is needed.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x, z = a.z - b.z;
            return x * x + z * z;
        }

        private static bool HasTool(Player p) => RightItem(p)?.m_shared.m_buildPieces != null;

        /// <summary>
        /// Returns the closest station whose range covers the point, optionally only stations with
        /// the given m_name. For example, with ranges of 30 and stations 10 and 25 units away, both
        /// qualify (100 and 625 are at most 900) and the one 10 away wins. It returns null if none
        /// covers the point.
        /// </summary>
        private static CraftingStation Nearest(Vector3 point, string name = null)
        {
            var all = AllStations();
            CraftingStation best = null; float bestD = float.MaxValue;
            for (int n = 0; n < all.Count; n++)
            {
                var s = all[n];
                if (s == null || (name != null && s.m_name != name)) continue;
                float d = Flat(s.transform.position, point), r = Range(s);
                if (d <= r * r && d < bestD) { best = s; bestD = d; }
            }
            return best;
        }

        private static void Enable(Player p)
        {
            // Without a station in range nothing is set, so Active stays false and the toggle has
            // no effect beyond the message.
            station = Nearest(p.transform.position);
            if (station == null)
            {
                p.Message(MessageHud.MessageType.Center, "Freecam needs a crafting station nearby");
                return;
            }
            Vector3 e = p.m_eye.rotation.eulerAngles;
            // eulerAngles gives 0 to 360, so a look 10 degrees upward reads 350 and becomes -10
            // here. This matches the signed range that Fly clamps to.
            pitch = e.x > 180f ? e.x - 360f : e.x;
            yaw = e.y;
            // Seeds the terrain fallback with the camera's current spot, so Terrain has a place to
            // retreat to from the first frame.
            if (GameCamera.instance != null) { lastSafe = GameCamera.instance.transform.position; haveSafe = true; }
            Active = true;
            p.Message(MessageHud.MessageType.TopLeft, "Freecam building");
        }

        public static void Disable()
        {
            if (!Active) return;
            Active = false;
            station = null;
            haveSafe = false;
        }

        /// <summary>
        /// Updates look angles from the mouse and the right stick, then moves the camera in its own
        /// frame. Jump and crouch add world-up and world-down motion after the rotation, so
        /// vertical movement is independent of pitch.
        /// </summary>
        private static void Fly(Transform cam, Player p, float dt)
        {
            yaw += PlayerController.m_mouseSens * Input.GetAxis("Mouse X") + ZInput.GetJoyRightStickX() * 110f * dt;
            float inv = PlayerController.m_invertMouse ? -1f : 1f;
            // Pitch stays within -89 to 89 degrees, so the camera can never flip past straight up
            // or down.
            pitch = Mathf.Clamp(pitch - (inv * PlayerController.m_mouseSens * Input.GetAxis("Mouse Y") - ZInput.GetJoyRightStickY() * 110f * dt), -89f, 89f);
            cam.rotation = Quaternion.Euler(pitch, yaw, 0f);

            Vector3 move = Vector3.zero;
            if (ZInput.GetButton("Left")) move -= Vector3.right;
            if (ZInput.GetButton("Right")) move += Vector3.right;
            if (ZInput.GetButton("Forward")) move += Vector3.forward;
            if (ZInput.GetButton("Backward")) move -= Vector3.forward;
            // Keyboard directions are normalized before the stick is added, so a diagonal key
            // press is not faster than a straight one, while stick input keeps its analog
            // strength.
            move.Normalize();
            move += (Vector3.right * ZInput.GetJoyLeftStickX() - Vector3.forward * ZInput.GetJoyLeftStickY());
            move = cam.TransformVector(move);
            if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) move += Vector3.up;
            if (ZInput.GetButton("Crouch") || ZInput.GetButtonPressedTimer("JoyCrouch") > 0.33f) move -= Vector3.up;

            float speed = (ZInput.GetButton("Run") ? p.m_runSpeed : p.m_walkSpeed) * Qol.FreecamSpeed.Value;
            Vector3 want = cam.position + move * speed * dt;

            // Stay near the station, whatever we build is near enough.
            Vector3 at = station.transform.position;
            float r = Range(station);
            Vector3 off = want - at;
            // The wanted position is pulled back onto a sphere around the station. With a range of
            // 30 and a wanted point 36 units away, it lands 30 units out in the same direction.
            if (off.sqrMagnitude > r * r) want = at + off.normalized * r;

            cam.position = Terrain(cam.position, want);
        }

        // If a sphere won't fit, stop at the last safe spot
        // instead of letting the camera bounce out of terrain.
        private static Vector3 Terrain(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.0001f) return from;
            // Sweeps the sphere along the move and stops 0.02 short of the first terrain hit. For
            // example, a 1-unit move that hits at 0.5 ends 0.48 along the path.
            if (Physics.SphereCast(from, Clearance, d / len, out RaycastHit hit, len, TerrainMask, QueryTriggerInteraction.Ignore))
                to = from + (d / len) * Mathf.Max(0f, hit.distance - 0.02f);
            if (Physics.CheckSphere(to, Clearance, TerrainMask, QueryTriggerInteraction.Ignore))
            {
                // If there is no usable safe spot, or the saved spot is now inside terrain too,
                // the camera does not move this frame.
                if (!haveSafe || Physics.CheckSphere(lastSafe, Clearance, TerrainMask, QueryTriggerInteraction.Ignore))
                    return from;
                return lastSafe;
            }
            lastSafe = to; haveSafe = true;
            return to;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class CameraPatch
        {
            /// <summary>
            /// Returning false skips the game's own camera update even when Fly is not called (for
            /// example, with the console or piece menu open), so the camera holds still instead of
            /// snapping back to the player.
            /// </summary>
            private static bool Prefix(GameCamera __instance, float dt)
            {
                if (!Active) return true;
                try
                {
                    var p = Player.m_localPlayer;
                    // If the player or station is gone, freecam is turned off and the normal
                    // camera runs this frame.
                    if (p == null || station == null) { Disable(); return true; }
                    if (!Console.IsVisible() && TakeInput(p) && !Hud.IsPieceSelectionVisible())
                        Fly(__instance.transform, p, dt);
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Freecam camera: " + e.Message); Disable(); return true; }
            }
        }

        // Standing still while the camera roams.
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class NoWalking
        {
            /// <summary>
            /// While flying, the controller reports no input, so the player's body stays put while
            /// movement keys drive the camera.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!Active) return true;
                __result = false; return false;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdate
        {
            /// <summary>
            /// While Active, this replaces Player.Update for the local player with only the hotbar,
            /// hide and placement handling below. Freecam turns off if it becomes disallowed, the
            /// right hand no longer holds a build tool, or the player dies.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                if (!Active || __instance != Player.m_localPlayer) return true;
                try
                {
                    if (!Allowed || !HasTool(__instance) || __instance.IsDead()) { Disable(); return true; }
                    if (!TakeInput(__instance)) return false;

                    // Keyboard and gamepad arrive as different buttons.
                    for (int n = 0; n < Hotbar.Length; n++)
                        if (Input.GetKeyDown(KeyCode.Alpha1 + n) || ZInput.GetButtonDown(Hotbar[n]))
                            __instance.UseHotbarItem(n + 1);

                    if (ZInput.GetButtonDown("Hide"))
                    {
                        // Hiding hands only acts when something is held and no attack is running.
                        // It also ends freecam, because without a tool there is nothing to place.
                        if ((RightItem(__instance) != null || LeftItem(__instance) != null) && !__instance.InAttack())
                        {
                            __instance.HideHandItems();
                            Disable();
                            return false;
                        }
                    }

                    // Placement still needs its per-frame update, since the original Update is
                    // skipped. It is called with true and the frame time.
                    mUpdatePlacement?.Invoke(__instance, new object[] { true, Time.deltaTime });
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Freecam: " + e.Message); Disable(); return true; }
            }

            /// <summary>
            /// Postfixes run even when the prefix skips the original, so the toggle key is seen in
            /// both states. The key turns freecam off while Active; otherwise it tries Enable, but
            /// only when allowed, input is taken and a build tool is held.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || !RhKeys.Fired(Qol.FreecamKey)) return;
                    if (Active) { if (TakeInput(__instance)) Disable(); return; }
                    if (!Allowed || !TakeInput(__instance) || !HasTool(__instance)) return;
                    Enable(__instance);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Freecam key: " + e.Message); }
            }
        }

        // While flying, a station within freecam range counts as in range for building.
        [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
        private static class StationInRange
        {
            /// <summary>
            /// Only fills in a result when the game found no station and freecam is on. The search
            /// uses the widened freecam Range, filtered by the station name asked for.
            /// </summary>
            private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
            {
                if (__result != null || !Active) return;
                try { __result = Nearest(point, name); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // Let placing, hovering and removing reach from the camera while flying.
        [HarmonyPatch]
        private static class PlaceDistance
        {
            /// <summary>
            /// Methods not declared on Player under these names are skipped, so a missing one drops
            /// out of the patch instead of failing it.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string n in new[] { "PieceRayTest", "UpdateWearNTearHover", "CopyPiece", "RemovePiece" })
                {
                    var m = AccessTools.DeclaredMethod(typeof(Player), n);
                    if (m != null) yield return m;
                }
            }
            /// <summary>
            /// The camera stays within range r of the station, and built pieces must also be near
            /// the station, so twice the range plus 10 covers the reach. With a range of 30 the
            /// limit becomes at least 70. The old value is kept in __state.
            /// </summary>
            private static void Prefix(ref float ___m_maxPlaceDistance, out float __state)
            {
                __state = ___m_maxPlaceDistance;
                if (Active && station != null)
                    ___m_maxPlaceDistance = Mathf.Max(___m_maxPlaceDistance, Range(station) * 2f + 10f);
            }
            /// <summary>
            /// The finalizer runs even if the method throws, so the original distance is always
            /// restored, and any exception is passed on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception, ref float ___m_maxPlaceDistance, float __state)
            { ___m_maxPlaceDistance = __state; return __exception; }
        }
    }
}
