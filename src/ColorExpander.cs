/*
 * Adds team and player colour entries to the game's colour assets so that every player slot up to
 * Plugin.Max has a colour. EnsureExpanded runs two passes over every loaded TeamColors and
 * PlayerColors asset. Each pass replaces an asset's array with a longer copy. The original entries
 * stay at their indexes, and only the added slots are generated. Instance-ID sets record which
 * assets have been handled, so calling it again leaves expanded assets alone.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BoplSixPlayers
{
    /// <summary>
    /// Dorabia brakujące ASSETY KOLORÓW, czyli te same ScriptableObjecty, które gra bierze sobie z Resources.
    ///
    /// <para>Dorobione wpisy trafiają wprost do tablic assetów (TeamColors.teamColors,
    /// PlayerColors.playerColors). Dzięki temu każdy kod gry, który pyta np. o "kolor 5",
    /// znajduje go bez dodatkowych łatek.</para>
    /// </summary>
    internal static class ColorExpander
    {
        // Barwy dla dorobionych drużyn, dokładane po wszystkich oryginalnych.
        private static readonly float[] ExtraTeamHues = { 0.135f, 0.5f, 0.76f, 0.255f };
        /// <summary>
        /// Instance IDs of TeamColors assets whose array has already been replaced. HashSet.Add
        /// returns false for an ID already present, which is what the skip below tests.
        /// </summary>
        private static readonly HashSet<int> ExpandedTeamAssets = new HashSet<int>();

        /// <summary>
        /// Can be called repeatedly. Assets that already hold at least Plugin.Max entries are
        /// skipped by both passes.
        /// </summary>
        internal static void EnsureExpanded()
        {
            int max = Plugin.Max;
            ExpandTeams(max);
            ExpandPlayerColors(max);
        }

        // --- drużyny (teamColors) ---

        private static void ExpandTeams(int max)
        {
            var assets = Resources.FindObjectsOfTypeAll<TeamColors>();
            foreach (var t in assets)
            {
                if (t == null || t.teamColors == null) continue;
                if (t.teamColors.Length >= max) continue;
                if (!ExpandedTeamAssets.Add(t.GetInstanceID())) continue;

                int orig = t.teamColors.Length;
                var arr = new TeamColor[max];
                Array.Copy(t.teamColors, arr, orig); // oryginalne zostają, więc gra w 2v2 wygląda jak dotychczas
                for (int j = orig; j < max; j++)
                {
                    // The hues wrap after four added teams. With 4 original teams and max 6, team
                    // 4 takes 0.135 and team 5 takes 0.5.
                    float hue = ExtraTeamHues[(j - orig) % ExtraTeamHues.Length];
                    var fill = Color.HSVToRGB(hue, 0.620f, 0.95f);
                    var border = Color.HSVToRGB(hue, 0.800f, 0.62f);
                    var sat = Color.HSVToRGB(hue, 0.95f, 1.00f);
                    // The team field equals the array index, so the added entries continue the
                    // numbering of the originals.
                    arr[j] = new TeamColor { team = j, fill = fill, border = border, saturated = sat };
                }
                t.teamColors = arr;
                Plugin.Log.LogInfo($"TeamColors '{t.name}': {orig} -> {max} drużyn");
            }
        }

        // --- kolory graczy (playerColors) ---
        private static readonly HashSet<int> ExpandedColorAssets = new HashSet<int>();

        /// <summary>
        /// Keeps only the fractional part, so a hue stays in [0, 1). For example, 2.03983 becomes
        /// 0.03983.
        /// </summary>
        private static float Frac(float v) { v -= Mathf.Floor(v); return v < 0f ? v + 1f : v; }

        private static void ExpandPlayerColors(int max)
        {
            var assets = Resources.FindObjectsOfTypeAll<PlayerColors>();
            foreach (var pc in assets)
            {
                if (pc == null || pc.playerColors == null || pc.playerColors.Length == 0) continue;
                // An asset that is already long enough is recorded and logged once, then left
                // unchanged.
                if (pc.playerColors.Length >= max)
                {
                    if (ExpandedColorAssets.Add(pc.GetInstanceID()))
                        Plugin.Log.LogInfo($"PlayerColors '{pc.name}': {pc.playerColors.Length} kolorów – wystarczy dla {max} graczy, nie ruszam.");
                    continue;
                }
                if (!ExpandedColorAssets.Add(pc.GetInstanceID())) continue;

                int orig = pc.playerColors.Length;
                var arr = new PlayerColor[max];
                Array.Copy(pc.playerColors, arr, orig);
                int maxIdx = 0;
                // Finds the highest colorIndex among the originals, so added entries are numbered
                // after it. Original indexes 0 to 3 give new indexes 4 and 5. Because the search
                // starts at 0, negative indexes never lower the start.
                for (int i = 0; i < orig; i++) if (pc.playerColors[i].colorIndex > maxIdx) maxIdx = pc.playerColors[i].colorIndex;
                for (int j = orig; j < max; j++)
                {
                    // Each added colour reuses the materials of an original entry, cycling through
                    // them. With 4 originals, slot 5 is based on entry 1.
                    var basis = pc.playerColors[j % orig];
                    // For j = 4: 0.130 + 0.381966 × 5 = 2.03983, which wraps to a hue of 0.03983.
                    float hue = Frac(0.130f + 0.381966f * (j + 1)); // ≈ złoty podział koła – nowe barwy rozsiane szeroko
                    var tint = Color.HSVToRGB(hue, 0.75f, 1.0f);
                    arr[j] = new PlayerColor
                    {
                        colorIndex = ++maxIdx,
                        uiMaterial = TintedCopy(basis.uiMaterial, tint, "ui_" + j),
                        playerMaterial = TintedCopy(basis.playerMaterial, tint, "player_" + j),
                    };
                }
                pc.playerColors = arr;
                Plugin.Log.LogInfo($"PlayerColors '{pc.name}': {orig} -> {max} kolorów (dorobione materiały)");
            }
        }

        /// <summary>
        /// Every name in this list that the material has is set to the tint, not only the first
        /// match.
        /// </summary>
        private static readonly string[] KnownColorProps = { "_Color", "_MainColor", "_BaseColor", "_Colour", "_Tint", "_TintColor", "_PlayerColor", "_FillColor" };

        private static Material TintedCopy(Material src, Color tint, string suffix)
        {
            if (src == null) return null;
            // The new Material is a copy, so the original asset's material keeps its colour.
            var m = new Material(src);
            m.name = src.name + "_" + suffix;
            // HideAndDontSave keeps the copy out of the hierarchy and out of saved scenes.
            m.hideFlags = HideFlags.HideAndDontSave;
            bool any = false;
            foreach (var p in KnownColorProps)
                if (m.HasProperty(p)) { m.SetColor(p, tint); any = true; }
            // If none of the properties exist, the copy keeps the source colour, and the new slot
            // looks like the colour it was based on.
            if (!any) Plugin.Log.LogWarning($"materiał '{src.name}' nie ma znanej właściwości koloru – nowy kolor może wyglądać identycznie");
            return m;
        }
    }
}
