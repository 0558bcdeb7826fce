/*
 * Raises the game's built-in four-player limits to Plugin.Max. ApplyStaticLimits overwrites static
 * constants and grows static arrays. A Harmony postfix on GameSessionHandler.Awake extends the
 * spawn points using BuildSpawns. A transpiler rewrites the fixed-size int arrays in SpawnPlayers.
 * A postfix on PlayerAverageCamera.Start widens the zoom limits when there are more than four
 * players.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplSixPlayers
{
    /// <summary>
    /// Podnosi wbudowane w GRĘ limity 4-osobowe:
    ///  • Constants.MAX_PLAYERS oraz tablice CharacterSelectBox.occupiedRectangles/deviceIds,
    ///  • punkty startowe (GameSessionHandler.teamSpawns) — brakujące wyliczam ze średnich sąsiednich punktów,
    ///  • GameSessionHandler.SpawnPlayers, który buduje „new int[4]”,
    ///  • AchievementHandler.killsThisFrame,
    ///  • oddalenie kamery przy więcej niż 4 graczach.
    /// </summary>
    [HarmonyPatch]
    internal static class CoreLimits
    {
        /// <summary>
        /// Reflection handle to the static field. If the field does not exist it is null, and the
        /// kills array is not touched.
        /// </summary>
        private static readonly FieldInfo KillsThisFrame = AccessTools.Field(typeof(AchievementHandler), "killsThisFrame");

        internal static void ApplyStaticLimits()
        {
            int max = Plugin.Max;
            if (Constants.MAX_PLAYERS != max) { Constants.MAX_PLAYERS = max; Plugin.Log.LogInfo($"Constants.MAX_PLAYERS -> {max}"); }
            // These two arrays are sized one slot larger than Plugin.Max. Grow keeps the entries
            // they already hold.
            CharacterSelectBox.occupiedRectangles = Grow(CharacterSelectBox.occupiedRectangles, max + 1);
            CharacterSelectBox.deviceIds = Grow(CharacterSelectBox.deviceIds, max + 1);
            if (KillsThisFrame != null)
            {
                var kt = KillsThisFrame.GetValue(null) as int[];
                // When the field is null, Grow(null, max) returns a new zero-filled array.
                if (kt == null || kt.Length < max) KillsThisFrame.SetValue(null, Grow(kt, max));
            }
        }

        /// <summary>
        /// Never shrinks an array. If src is already long enough it returns the same instance.
        /// Otherwise it copies src into a new array of length len, leaving the extra slots at their
        /// default. For example, a 5-element array grown to 7 gets two defaults at the end.
        /// </summary>
        private static T[] Grow<T>(T[] src, int len)
        {
            if (src != null && src.Length >= len) return src;
            var arr = new T[len];
            if (src != null) Array.Copy(src, arr, src.Length);
            return arr;
        }

        // ---------- punkty startowe ----------

        [HarmonyPatch(typeof(GameSessionHandler), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void ExpandSpawns(GameSessionHandler __instance)
        {
            // HarmonyPriority(Priority.Last) runs this after other postfixes on Awake. Exceptions
            // are logged rather than thrown back into Awake.
            try
            {
                int max = Plugin.Max;
                var orig = __instance.teamSpawns;
                // An empty array must return here, because BuildSpawns takes a modulo by
                // original.Length.
                if (orig == null || orig.Length == 0 || orig.Length >= max) return;
                var ext = BuildSpawns(orig, max);
                __instance.teamSpawns = ext;
                // Both the instance field and the static field point to the same extended array.
                GameSessionHandler.playerSpawns_readonly = ext; // żeby obie tablice były spójne
                var sb = new System.Text.StringBuilder($"punkty startowe rozszerzone do {max}: ");
                for (int i = 0; i < ext.Length; i++) sb.Append($"[{i}]{((Vector2)ext[i]).ToString("F1")} ");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogError("ExpandSpawns: " + e); }
        }

        /// Nowy punkt startowy to środek między kolejnymi oryginalnymi punktami (0-1, 1-2, …, ostatni-0),
        /// podniesiony o 2 j.; przy każdym kolejnym obiegu dodatkowo o 3 j. wyżej.
        internal static Vec2[] BuildSpawns(Vec2[] original, int count)
        {
            // Example with 4 originals and count 6: slot 4 is the midpoint of points 0 and 1,
            // raised by 2, and slot 5 is the midpoint of points 1 and 2. With 2 originals, slot 4
            // gives k = 2 and round = 1, so it sits 5 units above the midpoint of points 0 and 1.
            // If count is smaller than original.Length, only the first count points are copied.
            var arr = new Vec2[count];
            for (int i = 0; i < original.Length && i < count; i++) arr[i] = original[i];
            Fix half = (Fix)0.5f;
            for (int i = original.Length; i < count; i++)
            {
                int k = i - original.Length;
                int a = k % original.Length, b = (a + 1) % original.Length, round = k / original.Length;
                var p = (original[a] + original[b]) * half;
                p.y = p.y + (Fix)2L + (Fix)(long)(3 * round);
                arr[i] = p;
            }
            return arr;
        }

        // ---------- tablice w SpawnPlayers ----------

        [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> SpawnPlayers_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Matches only an integer constant 4 immediately followed by newarr int. Arrays of
            // other types, and sizes that are computed, are left alone.
            var codes = new List<CodeInstruction>(instructions);
            int replaced = 0;
            for (int i = 0; i < codes.Count - 1; i++)
            {
                if (codes[i + 1].opcode == OpCodes.Newarr && codes[i + 1].operand as Type == typeof(int) && IsLdcI4(codes[i], 4))
                {
                    // The opcode is switched to the long form. The short form ldc.i4.4 has no
                    // operand, and ldc.i4.s can only hold a small signed byte.
                    codes[i].opcode = OpCodes.Ldc_I4;
                    codes[i].operand = Plugin.Max;
                    replaced++;
                }
            }
            Plugin.Log.LogInfo($"SpawnPlayers: podmieniono {replaced}x 'new int[4]' na 'new int[{Plugin.Max}]'");
            return codes;
        }

        /// <summary>
        /// Recognises the three encodings of an int constant. Values outside 0 to 8 match only
        /// through the Ldc_I4 and Ldc_I4_S branches.
        /// </summary>
        internal static bool IsLdcI4(CodeInstruction ci, int value)
        {
            if (ci.opcode == OpCodes.Ldc_I4) return ci.operand is int v && v == value;
            // The operand of the short form is not stored as an int, so it is converted before
            // comparing.
            if (ci.opcode == OpCodes.Ldc_I4_S) return Convert.ToInt32(ci.operand) == value;
            switch (value)
            {
                case 0: return ci.opcode == OpCodes.Ldc_I4_0;
                case 1: return ci.opcode == OpCodes.Ldc_I4_1;
                case 2: return ci.opcode == OpCodes.Ldc_I4_2;
                case 3: return ci.opcode == OpCodes.Ldc_I4_3;
                case 4: return ci.opcode == OpCodes.Ldc_I4_4;
                case 5: return ci.opcode == OpCodes.Ldc_I4_5;
                case 6: return ci.opcode == OpCodes.Ldc_I4_6;
                case 7: return ci.opcode == OpCodes.Ldc_I4_7;
                case 8: return ci.opcode == OpCodes.Ldc_I4_8;
                default: return false;
            }
        }

        // ---------- kamera ----------

        [HarmonyPatch(typeof(PlayerAverageCamera), "Start"), HarmonyPostfix]
        private static void Camera_Start(PlayerAverageCamera __instance)
        {
            try
            {
                // A player count of zero or less falls back to Plugin.Max. With a setting of 0.15
                // and 6 players, the factor is 1 + 0.15 × 2 = 1.3, and MAX_ZOOM and extraZoomRoom
                // are both multiplied by it.
                if (!Plugin.EnableExtraCamera.Value) return;
                int players = PlayerHandler.Get().NumberOfPlayers();
                if (players <= 0) players = Plugin.Max;
                if (players <= 4) return;
                float factor = 1f + Plugin.CameraZoomPerExtraPlayer.Value * (players - 4);
                float oldZoom = __instance.MAX_ZOOM;
                __instance.MAX_ZOOM = oldZoom * factor;
                __instance.extraZoomRoom = __instance.extraZoomRoom * factor;
                Plugin.Log.LogInfo($"kamera: MAX_ZOOM {oldZoom.ToString("F1")} -> {__instance.MAX_ZOOM.ToString("F1")} ({players} graczy)");
            }
            catch (Exception e) { Plugin.Log.LogError("Camera_Start: " + e); }
        }
    }
}
