/*
 * Writes a text snapshot of game state 1.5 seconds of ticked time after a scene loads, to show how
 * the game lays out players. OnSceneLoaded only arms a countdown. Tick drains it with the elapsed
 * time and, when it reaches zero, calls Dump. Dump runs a fixed series of section writers into one
 * shared StringBuilder. The report goes to the BepInEx log and is appended to a file under the
 * BepInEx root, and a screenshot is taken when AutoProbe is on. Private game fields are read
 * through Harmony's AccessTools, and shader properties through reflection in
 * UnityEditorlessShaderUtil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplSixPlayers
{
    /// <summary>
    /// All state here is static. Section writers print -1 for a null array length and &lt;null&gt;
    /// for a missing object instead of throwing, so one absent piece does not stop the rest of the
    /// report.
    /// </summary>
    internal static class Diagnostics
    {
        private static readonly HashSet<string> DumpedScenes = new HashSet<string>();

        private static string _path;
        /// <summary>Gdzie wrzucamy plik z wynikami - BepInEx/BoplSixPlayers_dump.txt</summary>
        internal static string DumpPath
        {
            get
            {
                // The path is built on first use and then cached, so Paths.BepInExRootPath is read
                // at that point, not when the class loads.
                if (_path == null)
                {
                    _path = Path.Combine(Paths.BepInExRootPath, "BoplSixPlayers_dump.txt");
                }
                return _path;
            }
        }

        /// <summary>
        /// Seconds left before the next dump, where any negative value means no dump is armed.
        /// Example: armed at 1.5, ticks of 0.5 leave 1.0, 0.5 and 0.0, and the dump runs on the
        /// third tick because 0 is not greater than 0.
        /// </summary>
        private static float _pending = -1f;
        /// <summary>
        /// Label of the scene load that armed the countdown, carried into the report header.
        /// </summary>
        private static string _pendingReason;

        internal static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Plugin.Log.LogInfo("[scene] zaladowano '" + scene.name + "' (" + mode + ")");
            // The load is always logged; only arming the dump depends on the DebugDump setting.
            if (!Plugin.DebugDump.Value)
            {
                return;
            }

            // Re-arming replaces any countdown already running, so several loads in quick
            // succession produce a single dump labelled with the last scene.
            _pending = 1.5f;
            _pendingReason = "scene-loaded: " + scene.name;
        }

        internal static void Tick(float dt)
        {
            // Idle: nothing is armed, so ticks cost only this comparison.
            if (_pending < 0f)
            {
                return;
            }

            _pending -= dt;
            if (_pending > 0f)
            {
                return;
            }

            // Disarm before dumping, so a dump that throws is not retried on every later tick.
            _pending = -1f;
            // Any exception from a section is caught and logged here, so a failed dump never
            // reaches the caller of Tick.
            try
            {
                Dump(_pendingReason);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("diagnostics failed: " + e);
            }
        }

        /// <summary>
        /// Resolved once when the class is first used. It is null if AnimateInOutUI has no such
        /// field, and then DumpAnimators prints an empty originalHeights list.
        /// </summary>
        private static readonly FieldInfo OriginalHeightsField = AccessTools.Field(typeof(AnimateInOutUI), "originalHeights");

        /// <summary>
        /// Sections run in a fixed order into the same builder, so the report layout is the same
        /// between dumps. The method is internal and can also be called directly without the
        /// countdown.
        /// </summary>
        internal static void Dump(string reason)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("BoplSixPlayers dump  (" + reason + ")  " + DateTime.Now.ToString("HH:mm:ss"));
            sb.AppendLine("active scene: " + SceneManager.GetActiveScene().name
                + "   Constants.MAX_PLAYERS=" + Constants.MAX_PLAYERS
                + "   isOnlineGame=" + GameLobby.isOnlineGame);
            sb.AppendLine("================================================================");

            DumpPlayerColors(sb);
            DumpTeamColors(sb);
            DumpCharacterSelect(sb);
            DumpCharacterSelectOnline(sb);
            DumpSpawns(sb);
            DumpCamera(sb);
            DumpStaticArrays(sb);
            DumpCanvases(sb);

            string text = sb.ToString();
            // The full report goes to the log even if the file write below fails.
            Plugin.Log.LogInfo(text);
            try
            {
                // Appending keeps earlier dumps in the same file. A write error loses only the
                // file copy, not the log copy.
                File.AppendAllText(DumpPath, text + Environment.NewLine);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("could not write dump file: " + e.Message);
            }

            // AutoProbe is null-checked here, so the screenshot is skipped when that setting is
            // not bound.
            if (Plugin.AutoProbe != null && Plugin.AutoProbe.Value)
            {
                try
                {
                    // There is one image name per scene, so a later dump of the same scene
                    // replaces the earlier shot.
                    string png = Path.Combine(Paths.BepInExRootPath, "shot_" + SceneManager.GetActiveScene().name + ".png");
                    if (File.Exists(png))
                    {
                        // The old file is deleted first so a stale shot is not mistaken for the
                        // new one. Unity writes the capture at the end of the frame, not during
                        // this call.
                        File.Delete(png);
                    }
                    ScreenCapture.CaptureScreenshot(png);
                    Plugin.Log.LogInfo("zrzut ekranu -> " + png);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("screenshot: " + e.Message);
                }
            }
        }

        // ---------------------------------------------------------------- sections

        private static void DumpPlayerColors(StringBuilder sb)
        {
            // Resources.FindObjectsOfTypeAll also returns loaded assets and inactive objects, so
            // every PlayerColors asset is listed, not only those in the scene.
            sb.AppendLine("--- PlayerColors assets ---");
            PlayerColors[] all = Resources.FindObjectsOfTypeAll<PlayerColors>();
            sb.AppendLine("instances: " + all.Length);
            foreach (PlayerColors pc in all)
            {
                sb.AppendLine("  asset '" + pc.name + "' length=" + (pc.playerColors == null ? -1 : pc.playerColors.Length));
                if (pc.playerColors != null)
                {
                    for (int i = 0; i < pc.playerColors.Length; i++)
                    {
                        PlayerColor c = pc.playerColors[i];
                        sb.AppendLine("    [" + i + "] colorIndex=" + c.colorIndex
                            + " ui=" + MatName(c.uiMaterial)
                            + " player=" + MatName(c.playerMaterial));
                    }

                    // Full shader properties are dumped only for entry 0's two materials and entry
                    // 1's player material, which keeps the report short but still puts two player
                    // materials side by side.
                    if (pc.playerColors.Length > 0)
                    {
                        DumpMaterialProps(sb, "      ", pc.playerColors[0].playerMaterial, "playerMaterial[0]");
                        DumpMaterialProps(sb, "      ", pc.playerColors[0].uiMaterial, "uiMaterial[0]");
                        if (pc.playerColors.Length > 1)
                        {
                            DumpMaterialProps(sb, "      ", pc.playerColors[1].playerMaterial, "playerMaterial[1]");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats a material as "name [shader]", with ? when the shader is missing.
        /// </summary>
        private static string MatName(Material m)
        {
            return m == null ? "<null>" : m.name + " [" + (m.shader == null ? "?" : m.shader.name) + "]";
        }

        /// <summary>
        /// Lists each shader property with its current value on this material: the names come from
        /// the shader, and the values are read by name from the material.
        /// </summary>
        private static void DumpMaterialProps(StringBuilder sb, string indent, Material m, string label)
        {
            if (m == null)
            {
                sb.AppendLine(indent + label + ": <null>");
                return;
            }

            sb.AppendLine(indent + label + ": " + m.name + "  shader=" + (m.shader == null ? "?" : m.shader.name));
            Shader sh = m.shader;
            if (sh == null)
            {
                return;
            }

            try
            {
                // Returns 0 when the Shader methods were not found by reflection. The loop then
                // runs zero times and only the header line is printed.
                int count = UnityEditorlessShaderUtil.GetPropertyCount(sh);
                for (int i = 0; i < count; i++)
                {
                    string pn = UnityEditorlessShaderUtil.GetPropertyName(sh, i);
                    string pt = UnityEditorlessShaderUtil.GetPropertyType(sh, i);
                    // The type strings are the names of the property type enum. Texture and any
                    // other type is printed with no value.
                    string val = "";
                    if (pt == "Color")
                    {
                        val = " = " + m.GetColor(pn);
                    }
                    else if (pt == "Float" || pt == "Range")
                    {
                        val = " = " + m.GetFloat(pn);
                    }
                    else if (pt == "Vector")
                    {
                        val = " = " + m.GetVector(pn);
                    }

                    sb.AppendLine(indent + "   prop " + i + ": " + pn + " (" + pt + ")" + val);
                }
            }
            catch (Exception e)
            {
                // Failures inside Invoke come back as exceptions and end only this material's
                // listing, not the dump.
                sb.AppendLine(indent + "   <could not enumerate shader props: " + e.Message + ">");
            }
        }

        private static void DumpTeamColors(StringBuilder sb)
        {
            sb.AppendLine("--- TeamColors assets ---");
            // Same layout as the PlayerColors section, but team entries print only their own
            // fields and no material details.
            TeamColors[] all = Resources.FindObjectsOfTypeAll<TeamColors>();
            sb.AppendLine("instances: " + all.Length);
            foreach (TeamColors tc in all)
            {
                sb.AppendLine("  asset '" + tc.name + "' length=" + (tc.teamColors == null ? -1 : tc.teamColors.Length));
                if (tc.teamColors != null)
                {
                    for (int i = 0; i < tc.teamColors.Length; i++)
                    {
                        TeamColor c = tc.teamColors[i];
                        sb.AppendLine("    [" + i + "] team=" + c.team + " fill=" + c.fill + " border=" + c.border + " sat=" + c.saturated);
                    }
                }
            }
        }

        private static void DumpCharacterSelect(StringBuilder sb)
        {
            // FindObjectOfType returns at most one active instance. When there is none, the
            // section says so and ends.
            CharacterSelectHandler h = UnityEngine.Object.FindObjectOfType<CharacterSelectHandler>();
            if (h == null)
            {
                sb.AppendLine("--- CharacterSelectHandler: not in scene ---");
                return;
            }

            sb.AppendLine("--- CharacterSelectHandler (local) ---");
            CharacterSelectBox[] boxes = h.characterSelectBoxes;
            sb.AppendLine("  boxes: " + (boxes == null ? -1 : boxes.Length));
            if (boxes != null)
            {
                for (int i = 0; i < boxes.Length; i++)
                {
                    CharacterSelectBox b = boxes[i];
                    if (b == null)
                    {
                        sb.AppendLine("    [" + i + "] <null>");
                        continue;
                    }

                    RectTransform rt = b.GetComponent<RectTransform>();
                    // One line per box: index, rectangle index, parent, RectTransform geometry,
                    // selectable count and the ability grid's hierarchy path. A ? marks a box
                    // without a RectTransform.
                    sb.AppendLine("    [" + i + "] name='" + b.name + "' rectIndex=" + b.RectangleIndex
                        + " parent='" + (b.transform.parent == null ? "<none>" : b.transform.parent.name) + "'"
                        + " anchoredPos=" + (rt == null ? "?" : rt.anchoredPosition.ToString("F1"))
                        + " sizeDelta=" + (rt == null ? "?" : rt.sizeDelta.ToString("F1"))
                        + " scale=" + b.transform.localScale.ToString("F2")
                        + " anchorMin=" + (rt == null ? "?" : rt.anchorMin.ToString("F2"))
                        + " anchorMax=" + (rt == null ? "?" : rt.anchorMax.ToString("F2"))
                        + " pivot=" + (rt == null ? "?" : rt.pivot.ToString("F2"))
                        + " selectables=" + (b.selectables == null ? -1 : b.selectables.Count)
                        + " abilityGrid='" + (b.abilityGrid == null ? "<null>" : FullPath(b.abilityGrid.transform)) + "'");
                }

                // everything we need to know about how the boxes animate in - read off box 0
                if (boxes.Length > 0 && boxes[0] != null)
                {
                    // Only box 0 gets its animators, children and selectables listed; the other
                    // boxes get only the summary line above.
                    DumpAnimators(sb, boxes[0].gameObject, "box[0]");
                    sb.AppendLine("  box[0] full path: " + FullPath(boxes[0].transform));
                    sb.AppendLine("  box[0] children:");
                    foreach (Transform ch in boxes[0].transform)
                    {
                        sb.AppendLine("     - " + ch.name);
                    }

                    sb.AppendLine("  box[0] selectables:");
                    // A null selectables list counts as zero entries, so the loop is skipped
                    // instead of throwing.
                    for (int j = 0; j < (boxes[0].selectables == null ? 0 : boxes[0].selectables.Count); j++)
                    {
                        sb.AppendLine("     [" + j + "] " + (boxes[0].selectables[j] == null ? "<null>" : boxes[0].selectables[j].GetType().Name + " '" + boxes[0].selectables[j].name + "'"));
                    }
                }
            }

            // animateOutDelays is read through AccessTools. If the field does not exist the line
            // is left out, and if it holds null the word null is printed.
            FieldInfo delaysF = AccessTools.Field(typeof(CharacterSelectHandler), "animateOutDelays");
            if (delaysF != null)
            {
                float[] d = delaysF.GetValue(h) as float[];
                sb.AppendLine("  animateOutDelays: " + (d == null ? "null" : string.Join(",", Array.ConvertAll(d, (float x) => x.ToString("F2")))));
            }

            sb.AppendLine("  center=" + h.center);
        }

        private static void DumpCharacterSelectOnline(StringBuilder sb)
        {
            // This is the online counterpart: the local player's box, the boxes for network
            // players and the loading circles, each shown with its hierarchy path and position.
            CharacterSelectHandler_online h = UnityEngine.Object.FindObjectOfType<CharacterSelectHandler_online>();
            if (h == null)
            {
                sb.AppendLine("--- CharacterSelectHandler_online: not in scene ---");
                return;
            }

            sb.AppendLine("--- CharacterSelectHandler_online ---");
            CharacterSelectBox local = h.characterSelectBox;
            if (local != null)
            {
                RectTransform rt = local.GetComponent<RectTransform>();
                sb.AppendLine("  local box '" + local.name + "' path=" + FullPath(local.transform)
                    + " anchoredPos=" + (rt == null ? "?" : rt.anchoredPosition.ToString("F1"))
                    + " sizeDelta=" + (rt == null ? "?" : rt.sizeDelta.ToString("F1")));
            }

            CSBox_online[] net = h.networkPlayerBoxes;
            sb.AppendLine("  networkPlayerBoxes: " + (net == null ? -1 : net.Length));
            if (net != null)
            {
                for (int i = 0; i < net.Length; i++)
                {
                    CSBox_online n = net[i];
                    if (n == null)
                    {
                        sb.AppendLine("    [" + i + "] <null>");
                        continue;
                    }
                    RectTransform rt = n.GetComponent<RectTransform>();
                    sb.AppendLine("    [" + i + "] '" + n.name + "' path=" + FullPath(n.transform)
                        + " anchoredPos=" + (rt == null ? "?" : rt.anchoredPosition.ToString("F1"))
                        + " sizeDelta=" + (rt == null ? "?" : rt.sizeDelta.ToString("F1"))
                        + " scale=" + n.transform.localScale.ToString("F2"));
                }
            }

            // Animators are dumped only for the first network box and for the local box.
            if (net != null && net.Length > 0 && net[0] != null)
            {
                DumpAnimators(sb, net[0].gameObject, "networkPlayerBoxes[0]");
            }

            if (local != null)
            {
                DumpAnimators(sb, local.gameObject, "localBox");
            }

            Image[] rings = h.loadingCircles;
            sb.AppendLine("  loadingCircles: " + (rings == null ? -1 : rings.Length));
            if (rings != null)
            {
                for (int i = 0; i < rings.Length; i++)
                {
                    Image img = rings[i];
                    if (img == null)
                    {
                        sb.AppendLine("    [" + i + "] <null>");
                        continue;
                    }
                    sb.AppendLine("    [" + i + "] '" + img.name + "' path=" + FullPath(img.transform)
                        + " anchoredPos=" + img.rectTransform.anchoredPosition.ToString("F1"));
                }
            }
        }

        private static void DumpSpawns(StringBuilder sb)
        {
            GameSessionHandler gsh = UnityEngine.Object.FindObjectOfType<GameSessionHandler>();
            if (gsh == null)
            {
                sb.AppendLine("--- GameSessionHandler: not in scene ---");
                return;
            }

            sb.AppendLine("--- GameSessionHandler ---");
            // The casts turn the game's own numeric and vector types into float and Vector2 so
            // they print in Unity's number format.
            sb.AppendLine("  levelType=" + gsh.levelType + " teammateSpawnSpacing=" + (float)gsh.teammateSpawnSpacing);
            Vec2[] spawns = gsh.teamSpawns;
            sb.AppendLine("  teamSpawns: " + (spawns == null ? -1 : spawns.Length));
            if (spawns != null)
            {
                for (int i = 0; i < spawns.Length; i++)
                {
                    sb.AppendLine("    [" + i + "] " + ((Vector2)spawns[i]).ToString("F3"));
                }
            }

            // SceneBounds is static, so these camera and water limits are read from the class and
            // not from the handler found above.
            sb.AppendLine("  SceneBounds: XMin=" + (float)SceneBounds.Camera_XMin + " XMax=" + (float)SceneBounds.Camera_XMax + " YMax=" + (float)SceneBounds.Camera_YMax + " Water=" + (float)SceneBounds.WaterHeight);
        }

        private static void DumpCamera(StringBuilder sb)
        {
            // FindObjectsOfType returns active instances only. A scene without a camera prints a
            // count of 0 and no further lines.
            PlayerAverageCamera[] cams = UnityEngine.Object.FindObjectsOfType<PlayerAverageCamera>();
            sb.AppendLine("--- PlayerAverageCamera: " + cams.Length + " ---");
            foreach (PlayerAverageCamera c in cams)
            {
                sb.AppendLine("  '" + FullPath(c.transform) + "' MIN_ZOOM=" + c.MIN_ZOOM + " MAX_ZOOM=" + c.MAX_ZOOM
                    + " extraZoomRoom=" + c.extraZoomRoom + " zoomWeight=" + c.zoomWeight + " weight=" + c.weight
                    + " outsideLevelX=" + c.outsideLevelX + " MinHeightAboveFloor=" + c.MinHeightAboveFloor
                    + " useMinMaxForCameraX=" + c.useMinMaxForCameraX
                    + " UpdateX=" + c.UpdateX + " UpdateY=" + c.UpdateY);
            }
        }

        private static void DumpStaticArrays(StringBuilder sb)
        {
            sb.AppendLine("--- static arrays ---");
            // These array lengths sit in the same report as Constants.MAX_PLAYERS from the header,
            // so the two can be compared. A -1 marks a null array or, for killsThisFrame, a field
            // that was not found.
            sb.AppendLine("  CharacterSelectBox.occupiedRectangles.Length=" + (CharacterSelectBox.occupiedRectangles == null ? -1 : CharacterSelectBox.occupiedRectangles.Length));
            sb.AppendLine("  CharacterSelectBox.deviceIds.Length=" + (CharacterSelectBox.deviceIds == null ? -1 : CharacterSelectBox.deviceIds.Length));
            FieldInfo kills = AccessTools.Field(typeof(AchievementHandler), "killsThisFrame");
            // killsThisFrame is static, so GetValue takes null in place of an instance.
            int[] killsArr = kills == null ? null : kills.GetValue(null) as int[];
            sb.AppendLine("  AchievementHandler.killsThisFrame.Length=" + (killsArr == null ? -1 : killsArr.Length));
            sb.AppendLine("  PlayerHandler players=" + PlayerHandler.Get().NumberOfPlayers());
        }

        internal static void DumpCanvases(StringBuilder sb)
        {
            sb.AppendLine("--- Canvases ---");
            // Only the direct children of each canvas are listed, each with its child count, so
            // deeper levels show up as numbers and not as lines.
            Canvas[] canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            foreach (Canvas c in canvases)
            {
                RectTransform rt = c.GetComponent<RectTransform>();
                CanvasScaler sc = c.GetComponent<CanvasScaler>();
                sb.AppendLine("  '" + FullPath(c.transform) + "' renderMode=" + c.renderMode
                    + " rect=" + (rt == null ? "?" : rt.rect.ToString())
                    + " scale=" + c.transform.localScale.ToString("F3")
                    + (sc == null ? "" : " scaler=" + sc.uiScaleMode + " ref=" + sc.referenceResolution + " match=" + sc.matchWidthOrHeight));
                foreach (Transform ch in c.transform)
                {
                    // The as-cast gives null for a child that is a plain Transform, which prints ?
                    // for its position and size.
                    RectTransform crt = ch as RectTransform;
                    sb.AppendLine("     child '" + ch.name + "' anchoredPos=" + (crt == null ? "?" : crt.anchoredPosition.ToString("F1"))
                        + " sizeDelta=" + (crt == null ? "?" : crt.sizeDelta.ToString("F1"))
                        + " scale=" + ch.localScale.ToString("F3")
                        + " children=" + ch.childCount);
                }
            }
        }

        /// <summary>
        /// Prints every AnimateInOutUI under root, including inactive ones because of the true
        /// argument, with its settings, its originalHeights values and the anchored position of
        /// each animated transform.
        /// </summary>
        internal static void DumpAnimators(StringBuilder sb, GameObject root, string label)
        {
            sb.AppendLine("  AnimateInOutUI w '" + label + "':");
            AnimateInOutUI[] all = root.GetComponentsInChildren<AnimateInOutUI>(true);
            foreach (AnimateInOutUI a in all)
            {
                float[] oh = OriginalHeightsField == null ? null : OriginalHeightsField.GetValue(a) as float[];
                sb.Append("    '" + FullPath(a.transform) + "' start=" + a.startHeight + " end=" + a.endHeight
                    + " horiz=" + a.horizontalInstead + " delay=" + a.delay + " auto=" + a.autoCallAnimateInOnStart
                    + " transforms=" + (a.animatedTransforms == null ? 0 : a.animatedTransforms.Length)
                    + " originalHeights=[");
                if (oh != null)
                {
                    for (int i = 0; i < oh.Length; i++)
                    {
                        // Puts a comma between values but not after the last one, so heights 10,
                        // 20 and 30 print as [10.0,20.0,30.0].
                        sb.Append(oh[i].ToString("F1") + (i + 1 < oh.Length ? "," : ""));
                    }
                }

                sb.AppendLine("]");
                if (a.animatedTransforms != null)
                {
                    for (int i = 0; i < a.animatedTransforms.Length; i++)
                    {
                        // Null entries are skipped without a line, so the printed t[] indices can
                        // have gaps.
                        if (a.animatedTransforms[i] != null)
                        {
                            sb.AppendLine("        t[" + i + "] '" + a.animatedTransforms[i].name + "' pos=" + a.animatedTransforms[i].anchoredPosition.ToString("F1"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a slash-separated path from the scene root down, so a Box under Panel under
        /// Canvas gives Canvas/Panel/Box. The scene name is not part of it, and a null transform
        /// gives an empty string.
        /// </summary>
        internal static string FullPath(Transform t)
        {
            List<string> parts = new List<string>();
            while (t != null)
            {
                parts.Add(t.name);
                t = t.parent;
            }

            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }

    /// <summary>
    /// Calls Shader's property query methods through reflection, with each method looked up once.
    /// When a lookup found nothing, the helpers return 0 or ? instead of throwing, so
    /// DumpMaterialProps can still run.
    /// </summary>
    internal static class UnityEditorlessShaderUtil
    {
        private static readonly MethodInfo GetCount = typeof(Shader).GetMethod("GetPropertyCount", BindingFlags.Public | BindingFlags.Instance);
        private static readonly MethodInfo GetName = typeof(Shader).GetMethod("GetPropertyName", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
        private static readonly MethodInfo GetTypeM = typeof(Shader).GetMethod("GetPropertyType", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);

        internal static int GetPropertyCount(Shader s)
        {
            return GetCount == null ? 0 : (int)GetCount.Invoke(s, new object[0]);
        }

        internal static string GetPropertyName(Shader s, int i)
        {
            return GetName == null ? "?" : (string)GetName.Invoke(s, new object[] { i });
        }

        internal static string GetPropertyType(Shader s, int i)
        {
            // The property type comes back as an enum value, and ToString turns it into the name
            // that DumpMaterialProps compares against.
            return GetTypeM == null ? "?" : GetTypeM.Invoke(s, new object[] { i }).ToString();
        }
    }
}
