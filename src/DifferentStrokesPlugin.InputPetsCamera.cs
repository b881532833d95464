/*
 * Adds four pieces to the plugin: a one-time Harmony prefix on Player.SetControls, a test mode
 * that logs tamed characters near the ship and seats one beside you, a volume panel drawn under
 * the minimap, and a camera "wind" effect. UpdateWind turns the ship's stroke phase and the change
 * in its acceleration into a target FOV boost (_driveFov) and a camera offset (_shiftNow).
 * ApplyCam first undoes the previous frame's change, then applies the new one. It records what it
 * applied so UndoCam only reverts values nothing else has touched since. Name tags are projected
 * before and after the camera moves, so they can be shifted to stay on their characters.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DifferentStrokes
{
    public partial class DifferentStrokesPlugin : BaseUnityPlugin
    {
        // ---- our change to the base movement function, see InputPatches.cs ------------------------------------
        private static void EnsureInputGuard()
        {
            // _inputPatched is set before the config check, so patching is tried at most once;
            // switching the guard on later in the config does not patch.
            if (_inputPatched) return;
            _inputPatched = true;
            if (!Cfg.InputGuard.Value)
            {
                Log.LogInfo("DifferentStrokes: walking guard is switched off in the config; nothing is patched.");
                return;
            }
            try
            {
                // This Harmony id must match the string filtered out of the owner list below, or
                // our own patch is reported as a foreign one.
                _inputHarmony = new Harmony("veldetec.differentstrokes.input");
                int applied = 0;
                // DeclaredOnly limits the scan to overloads Player itself declares. Each one with
                // a parameter named movedir is patched, and applied counts them.
                foreach (System.Reflection.MethodInfo m in typeof(Player).GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    if (m.Name != "SetControls") continue;
                    bool movedir = false;
                    foreach (System.Reflection.ParameterInfo pi in m.GetParameters())
                        if (pi.Name == "movedir") { movedir = true; break; }
                    if (!movedir) continue;
                    HarmonyMethod hm = new HarmonyMethod(typeof(InputPatches).GetMethod("SetControlsPre", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                    // Priority.Last puts this prefix after other mods' prefixes on the same
                    // method, so theirs see the call first.
                    hm.priority = Priority.Last;
                    _inputHarmony.Patch(m, prefix: hm);
                    applied++;
                    // Print who else has already wrapped this method, if anyone.
                    Patches info = Harmony.GetPatchInfo(m);
                    if (info != null)
                    {
                        List<string> others = new List<string>();
                        foreach (string owner in info.Owners) if (owner != "veldetec.differentstrokes.input") others.Add(owner);
                        Log.LogInfo("DifferentStrokes: walking guard on Player.SetControls applied" +
                            (others.Count > 0 ? " (other patches here from: " + string.Join(", ", others.ToArray()) + "; ours runs last and only acts while you row)" : "") + ".");
                    }
                }
                if (applied == 0) Log.LogWarning("DifferentStrokes: Player.SetControls(movedir) not found; the walking guard is skipped.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("DifferentStrokes: could not apply the walking guard (" + ex.Message + ").");
                // On any exception the flag is raised and whatever this id already patched is
                // removed.
                DisableInputGuard();
            }
        }

        // Hard off switch for our own patch.
        internal static void DisableInputGuard()
        {
            // The flag is set before unpatching, so it stays raised even if UnpatchSelf throws;
            // that exception is swallowed.
            _guardOff = true;
            try { if (_inputHarmony != null) _inputHarmony.UnpatchSelf(); } catch (Exception) { }
        }

        // ---- pet test: seat a character beside you on a ship --------------------------------------------------
        private void TickPetProbe(Player p, CrewShip ship)
        {
            // Turning test mode off releases any character still held.
            if (!Cfg.PetTestMode.Value)
            {
                if (_probeHold != null) _probeHold.Release("test mode switched off");
                return;
            }
            // The nearby list is logged once each time the ship changes to a non-null one. Leaving
            // a ship only clears the remembered one.
            if (ship != _probeShipSeen)
            {
                _probeShipSeen = ship;
                if (ship != null) PetProbeList(p, ship, "boarded");
            }
            // A hold is tied to one ship: leaving it or boarding another releases the character.
            if (_probeHold != null && (ship == null || ship != _probeHold.Ship)) _probeHold.Release("you left that ship");
            if (ship == null || !Compat.InputAllowed()) return;
            if (!KeyIn.Down(Cfg.PetTestKey.Value)) return;
            // The key toggles: a second press only releases, and does not seat a new character in
            // the same press.
            if (_probeHold != null) { _probeHold.Release("test key pressed again"); return; }

            PetProbeList(p, ship, "test key");
            // Shift is read at the key press and passed negated, so the default is pinned and
            // Shift seats without pinning.
            bool alsoPin = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Character c = NearestTame(p);
            if (c == null)
            {
                Log.LogInfo("DifferentStrokes PetTest: no tamed character within 12 m to seat.");
                p.Message(MessageHud.MessageType.TopLeft, "Pet test: no tamed character nearby");
                return;
            }
            // Movement and the follow target live on the one PC that owns the character's ZNetView, so only that PC can seat it.
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                Log.LogInfo("DifferentStrokes PetTest: " + PetName(c) + " is controlled by another PC (" + OwnerName(nv) + "); only that PC can hold it.");
                p.Message(MessageHud.MessageType.TopLeft, "Pet test: another player's PC controls " + PetName(c));
                return;
            }
            // Sit it on the deck where you are standing, offset a pace along the ship.
            Vector3 local = ship.transform.InverseTransformPoint(p.transform.position) + new Vector3(0f, 0.05f, -1.2f);
            // The hold component lives on the character's own GameObject and keeps the ship, the
            // local seat and the pin flag from Begin.
            _probeHold = c.gameObject.AddComponent<PetProbeHold>();
            _probeHold.Begin(c, ship, local, !alsoPin);
            p.Message(MessageHud.MessageType.TopLeft, "Pet test: holding " + PetName(c) + (alsoPin ? " (not pinned)" : " (pinned)") + ". " + Cfg.PetTestKey.Value + " releases it.");
        }

        /// <summary>
        /// Returns the closest living tamed non-player strictly within 12 m, or null. Squared
        /// distances avoid roots, and bestSq starts at 144. On equal distance the first character
        /// found wins.
        /// </summary>
        private static Character NearestTame(Player p)
        {
            Character best = null;
            float bestSq = 12f * 12f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed()) continue;
                float d = (c.transform.position - p.transform.position).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = c; }
            }
            return best;
        }

        internal static string PetName(Character c)
        {
            if (c == null) return "?";
            // Strips the "(Clone)" suffix Unity gives instantiated objects, e.g. "Deer(Clone)"
            // becomes "Deer".
            return c.gameObject.name.Replace("(Clone)", "").Trim();
        }

        // Who currently owns a character's movement and follow target, as a readable name where the peer maps to a player.
        internal static string OwnerName(ZNetView nv)
        {
            // Owner id 0 means no peer owns the object.
            if (nv == null || !nv.IsValid()) return "none";
            long owner = nv.GetZDO().GetOwner();
            if (owner == 0) return "nobody";
            // The owner id is matched against each player's own ZDO owner; the first player whose
            // peer also owns their own ZDO gives the name. Otherwise the raw peer id is shown.
            foreach (Player pl in Player.GetAllPlayers())
            {
                ZDO zdo = Compat.GetZdo(pl);
                if (zdo != null && zdo.GetOwner() == owner) return pl.GetPlayerName() + (pl == Player.m_localPlayer ? " (this PC)" : "");
            }
            return "peer " + owner + (nv.IsOwner() ? " (this PC)" : "");
        }

        private void PetProbeList(Player p, CrewShip ship, string why)
        {
            try
            {
                // The reflected fields are looked up on the first call and reused afterwards.
                if (_fAnim == null) _fAnim = AccessTools.Field(typeof(Character), "m_animator");
                if (_fHealth == null) _fHealth = AccessTools.Field(typeof(Character), "m_health");
                int found = 0;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("DifferentStrokes PetTest: tamed characters near ").Append(ship.name.Replace("(Clone)", "").Trim()).Append(" (").Append(why).Append("):");
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
                    // Compares squared distances against 30 m around the ship centre (900). Unlike
                    // NearestTame, dead characters are listed too.
                    if ((c.transform.position - ship.transform.position).sqrMagnitude > 30f * 30f) continue;
                    found++;
                    ZNetView nv = c.GetComponent<ZNetView>();
                    Animator anim = null;
                    // Reads the private animator by reflection. If that fails or yields nothing,
                    // the first Animator found among the children, inactive ones included, is
                    // used.
                    try { anim = _fAnim != null ? _fAnim.GetValue(c) as Animator : null; } catch (Exception) { }
                    if (anim == null) anim = c.GetComponentInChildren<Animator>(true);
                    // With a Unity humanoid rig and avatar, bones come from the humanoid map.
                    // Otherwise ProbeNames[i] is searched by name, so ProbeBones and ProbeNames
                    // must stay index-aligned.
                    bool rig = anim != null && anim.isHuman && anim.avatar != null;
                    sb.Append("\n  - ").Append(PetName(c)).Append(" \"").Append(c.GetHoverName()).Append("\"");
                    sb.Append(" | humanoid class: ").Append(c is Humanoid ? "yes" : "no");
                    sb.Append(" | Unity humanoid rig: ").Append(rig ? "yes" : "no").Append(" (animator ").Append(anim != null ? anim.name : "none").Append(")");
                    sb.Append("\n    bones: ");
                    int mapped = 0;
                    for (int i = 0; i < ProbeBones.Length; i++)
                    {
                        Transform t = rig ? anim.GetBoneTransform(ProbeBones[i]) : FindByNames(c.transform, ProbeNames[i]);
                        if (t != null) mapped++;
                        sb.Append(ProbeBones[i]).Append('=').Append(t != null ? t.name : "-").Append(i < ProbeBones.Length - 1 ? ", " : "");
                    }
                    // Gives e.g. "(4/6, by name)": bones found, out of those probed, and how they
                    // were found.
                    sb.Append(" (").Append(mapped).Append('/').Append(ProbeBones.Length).Append(rig ? ", via humanoid map)" : ", by name)");
                    if (!rig)
                    {
                        // With no animator rig the point is to see what bone transforms really exist, so they are listed directly.
                        sb.Append("\n    rig bone names: ").Append(BoneNames(anim != null ? anim.transform : c.transform, 60));
                    }
                    float baseHealth = 0f;
                    // Base health is the raw field read by reflection. If the read or the float
                    // cast fails, 0 is shown.
                    try { if (_fHealth != null) baseHealth = (float)_fHealth.GetValue(c); } catch (Exception) { }
                    // Stars are level minus one, so a level 1 character shows 0 stars.
                    sb.Append("\n    stars: ").Append(c.GetLevel() - 1).Append(" (level ").Append(c.GetLevel()).Append(") | max health ").Append(c.GetMaxHealth().ToString("0")).Append(" (base ").Append(baseHealth.ToString("0")).Append(") | health ").Append(c.GetHealth().ToString("0"));
                    MonsterAI mai = c.GetBaseAI() as MonsterAI;
                    GameObject follow = mai != null ? mai.GetFollowTarget() : null;
                    Player followP = follow != null ? follow.GetComponent<Player>() : null;
                    // The follow name saved in the ZDO is shown next to the live AI target, so the
                    // two can be compared; it is empty when there is no valid view.
                    string follSaved = (nv != null && nv.IsValid()) ? nv.GetZDO().GetString(ZDOVars.s_follow, "") : "";
                    sb.Append("\n    follows: ").Append(followP != null ? followP.GetPlayerName() : follow != null ? follow.name : "nobody").Append(" (saved name \"").Append(follSaved).Append("\")");
                    sb.Append(" | controlled by: ").Append(OwnerName(nv));
                    sb.Append(" | AI: ").Append(mai == null ? "none" : mai.enabled ? "on" : "off");
                    Tameable tame = c.GetComponent<Tameable>();
                    if (tame != null) sb.Append("\n    tameable: commandable=").Append(tame.m_commandable).Append(" unsummonDistance=").Append(tame.m_unsummonDistance).Append(" unsummonOnOwnerLogoutSeconds=").Append(tame.m_unsummonOnOwnerLogoutSeconds);
                    sb.Append("\n    distance to ship centre: ").Append((c.transform.position - ship.transform.position).magnitude.ToString("0.0")).Append(" m");
                    sb.Append(" | standing on a ship: ").Append(Compat.StandingOn(c) != null ? "yes" : "no");
                    sb.Append("\n    other components: ").Append(ForeignComponents(c.gameObject));
                }
                if (found == 0) sb.Append(" none within 30 m.");
                Log.LogInfo(sb.ToString());
            }
            catch (Exception ex) { Log.LogWarning("DifferentStrokes PetTest: listing failed: " + ex); }
        }

        /// <summary>
        /// Returns the first transform, in GetComponentsInChildren order, whose name equals any
        /// entry or ends with ":" plus it, ignoring case. For example, "rig:Hips" matches "Hips".
        /// The outer loop is over transforms, so hierarchy order beats name order.
        /// </summary>
        private static Transform FindByNames(Transform root, string[] names)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int k = 0; k < all.Length; k++)
                for (int n = 0; n < names.Length; n++)
                    if (string.Equals(all[k].name, names[n], StringComparison.OrdinalIgnoreCase) || all[k].name.EndsWith(":" + names[n], StringComparison.OrdinalIgnoreCase)) return all[k];
            return null;
        }

        /// <summary>
        /// Lists names depth-first from root, root included. At max names it appends "..." and
        /// stops, so up to max+1 entries are returned.
        /// </summary>
        private static string BoneNames(Transform root, int max)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            List<string> names = new List<string>();
            for (int k = 0; k < all.Length; k++)
            {
                Transform t = all[k];
                // Limit to plain bone-shaped transforms; drop renderer and collider objects.
                if (t.GetComponent<Renderer>() != null || t.GetComponent<Collider>() != null) continue;
                names.Add(t.name);
                if (names.Count >= max) { names.Add("..."); break; }
            }
            return string.Join(", ", names.ToArray());
        }

        private static string ForeignComponents(GameObject go)
        {
            // Inactive children are included; null entries are skipped.
            MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
            List<string> names = new List<string>();
            for (int i = 0; i < all.Length; i++)
            {
                MonoBehaviour m = all[i];
                if (m == null) continue;
                string asm = m.GetType().Assembly.GetName().Name;
                // Drop the game's own code (assembly_valheim shows up as assembly_*) and the Unity boilerplate; what is left are the mods riding the character.
                if (asm.StartsWith("assembly_") || asm.StartsWith("Unity") || asm == PluginName) continue;
                string entry = m.GetType().Name + " (" + asm + ")";
                // Each type and assembly pair is listed once, however many children carry it.
                if (!names.Contains(entry)) names.Add(entry);
            }
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : "none";
        }

        // The corner panel to sit below, from the minimap itself when it can be read, otherwise guessed from fixed offsets.
        private Rect MinimapRect(float s)
        {
            try
            {
                // The minimap root is fetched once by reflection and cached. The rect is only used
                // while that root is active.
                if (_mmRoot == null && Minimap.instance != null)
                    _mmRoot = Traverse.Create(Minimap.instance).Field("m_smallRoot").GetValue<GameObject>();
                if (_mmRoot != null && _mmRoot.activeInHierarchy)
                {
                    RectTransform rt = _mmRoot.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        Vector3[] corners = new Vector3[4];
                        rt.GetWorldCorners(corners);
                        Canvas cv = rt.GetComponentInParent<Canvas>();
                        // Overlay canvases need a null camera for WorldToScreenPoint; other modes
                        // use the canvas camera.
                        Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                        Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                        Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                        // Converts screen space (y up) to GUI space (y down) using the top-right
                        // corner. Example: Screen.height 1080 and top at y 1000 gives r.y 80.
                        Rect r = new Rect(bl.x, Screen.height - tr.y, tr.x - bl.x, tr.y - bl.y);
                        // Rejects rects smaller than 20 px or lying off the right or top edge,
                        // with 4 px slack; such cases fall back to the fixed offsets below.
                        if (r.width > 20f && r.height > 20f && r.xMax <= Screen.width + 4f && r.y >= -4f) return r;
                    }
                }
            }
            catch (Exception) { }
            // The fallback is 280×250 scaled, 10 from the top, with its right edge 20 in from the
            // screen's.
            return new Rect(Screen.width - 300f * s, 10f * s, 280f * s, 250f * s);
        }

        private void DrawVolume()
        {
            float s = Ui.S * Cfg.UiScale.Value;
            bool repaint = Event.current.type == EventType.Repaint;
            Rect map = MinimapRect(s);
            Rect btn = new Rect(map.xMax - 42f * s, map.yMax + 6f * s, 42f * s, 42f * s);
            float pw = 310f * s, rowH = 32f * s, pad = 12f * s;
            Rect panel = new Rect(btn.xMax - pw, btn.yMax + 6f * s, pw, rowH * 7f + pad * 2f);
            // This strip bridges the gap between button and panel. It starts 4 above the button
            // bottom and is 16 tall (gap 6 plus 10), reaching 6 into the panel, so moving down
            // does not close it.
            Rect piped = new Rect(panel.x, btn.yMax - 4f * s, pw, panel.y - btn.yMax + 10f * s);

            Vector2 mp = Event.current.mousePosition;
            // The panel opens on button hover. It stays open while over the panel or the strip, or
            // while any control holds hotControl (a drag in progress).
            _volOpen = btn.Contains(mp) || (_volOpen && (panel.Contains(mp) || piped.Contains(mp) || GUIUtility.hotControl != 0));

            // Drawing happens only on Repaint; other events still reach the sliders below for
            // input.
            if (repaint)
            {
                Carve.Plate(btn, s, 0.5f, _volOpen ? 1f : 0.7f);
                Carve.Speaker(btn.center, s, Cfg.Volume.Value, _volOpen ? 1f : 0.6f);
            }
            if (!_volOpen) return;

            if (repaint) Carve.Plate(panel, s, 0.9f, 1f);

            _left.fontSize = _right.fontSize = Mathf.RoundToInt(20f * s);
            float y = panel.y + pad;
            // Seven rows match the rowH * 7 panel height; y advances by rowH for each.
            VolSlider(panel, ref y, s, rowH, "Master", Cfg.Volume, true, repaint);
            VolSlider(panel, ref y, s, rowH, "Chant", Cfg.ChantVolume, false, repaint);
            VolSlider(panel, ref y, s, rowH, "Stomps", Cfg.StompVolume, false, repaint);
            VolSlider(panel, ref y, s, rowH, "Song", Cfg.SongVolume, false, repaint);
            VolSlider(panel, ref y, s, rowH, "Drum", Cfg.DrumVolume, true, repaint);
            VolSlider(panel, ref y, s, rowH, "Effects", Cfg.EffectVolume, false, repaint);
            VolSlider(panel, ref y, s, rowH, "Splash", Cfg.SplashVolume, false, repaint);
        }

        private void VolSlider(Rect r, ref float y, float s, float rowH, string label, ConfigEntry<float> e, bool preview, bool repaint)
        {
            Rect track = new Rect(r.x + 96f * s, y + rowH * 0.5f - 3f * s, r.width - 96f * s - 62f * s, 6f * s);
            // GUIStyle.none makes the slider invisible; it handles input only, and the track and
            // knob are drawn by hand.
            float val = GUI.HorizontalSlider(new Rect(track.x, y + 3f * s, track.width, rowH - 6f * s), e.Value, 0f, 1f, GUIStyle.none, GUIStyle.none);
            // Changes under 0.004 are ignored. Stored values are rounded to hundredths, e.g.
            // 0.4567 becomes 0.46.
            if (Mathf.Abs(val - e.Value) > 0.004f)
            {
                e.Value = Mathf.Round(val * 100f) / 100f;
                // Only rows with preview set (Master, Drum) play a tap, at most once per 0.2 s of
                // real time.
                if (preview && Time.unscaledTime > _volTap + 0.2f && Player.m_localPlayer != null)
                {
                    _volTap = Time.unscaledTime;
                    DrumFx.Tap(Player.m_localPlayer.transform.position, 0.6f, 1, true);
                }
            }
            // Non-repaint events only advance y, so row positions stay the same across event
            // types.
            if (!repaint) { y += rowH; return; }
            Text(new Rect(r.x + 14f * s, y, 80f * s, rowH), label, Ui.Parchment, _left);
            Ui.Fill(new Rect(track.x - 1f * s, track.y - 1f * s, track.width + 2f * s, track.height + 2f * s), new Color(0.03f, 0.025f, 0.02f, 0.9f));
            Ui.Fill(track, new Color(0.11f, 0.09f, 0.07f));
            Ui.Fill(new Rect(track.x, track.y, track.width * e.Value, track.height), new Color(1f, 0.62f, 0.2f, 0.95f));
            Vector2 knob = new Vector2(track.x + track.width * e.Value, track.center.y);
            Carve.Dot(knob, 13f * s, new Color(1f, 0.6f, 0.2f, 0.35f));
            Carve.Hard(knob, 7f * s, new Color(0.04f, 0.03f, 0.025f, 0.95f));
            Carve.Hard(knob, 5f * s, new Color(1f, 0.86f, 0.5f));
            Text(new Rect(r.xMax - 58f * s, y, 48f * s, rowH), Mathf.RoundToInt(e.Value * 100f).ToString(), Ui.Gold, _right);
            y += rowH;
        }

        /// <summary>
        /// _g holds timed speed samples, newest last. The search goes back to the newest sample at
        /// least win seconds old. Example: speed 5 now and 4.4 at 0.3 s ago gives 2 per second.
        /// Fewer than 3 samples, or none old enough, gives 0.
        /// </summary>
        private float AccelAvg(double win)
        {
            if (_g.Count < 3) return 0f;
            double now = Compat.NetTime();
            for (int i = _g.Count - 1; i >= 0; i--)
                if (now - _g[i].t >= win) return (_gSpeed - _g[i].v) / (float)(now - _g[i].t);
            return 0f;
        }

        private void UpdateWind(Player p)
        {
            // dt is capped at 0.1 s so a long frame cannot jump the envelopes.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            CrewShip ship = _aboardShip;
            bool active = p != null && Cfg.Enabled.Value && ship != null && !p.IsDead() && !Cfg.CalmMode.Value;

            float drive = 0f;
            // Drive is 1 while the ship has rowers and its stroke phase at network time is below
            // ship.Drive.
            if (active && ship.RowerCount > 0 && ship.PhaseAt(Compat.NetTime()) < ship.Drive) drive = 1f;
            // The envelope rises at 3.5/s and falls at 1.6/s, e.g. 0 to 1 in about 0.29 s.
            _driveEnv = Mathf.MoveTowards(_driveEnv, drive, dt * (drive > _driveEnv ? 3.5f : 1.6f));
            // Smoothstep 3x²−2x³: 0.25 gives 0.156 and 0.5 gives 0.5.
            float env = _driveEnv * _driveEnv * (3f - 2f * _driveEnv);

            float speedFac = Mathf.Clamp01(Mathf.Max(0f, _gSpeed) / 6f);
            // speedFac reaches 1 at speed 6, scaling the boost from half to full. Example:
            // WindRushFov 4, env 1, speed 3 gives 4 × 0.75 = 3.
            _driveFov = active ? Cfg.WindRushFov.Value * env * (0.5f + 0.5f * speedFac) : 0f;

            _accAvg = active ? AccelAvg(0.25) : 0f;
            float t = Time.unscaledTime;
            _aHist.Add(new Vector2(t, _accAvg));
            while (_aHist.Count > 2 && t - _aHist[1].x >= 0.3f) _aHist.RemoveAt(0);
            // _dA is the change in average acceleration over that span, used only once it covers
            // at least 0.2 s.
            _dA = _aHist.Count > 1 && t - _aHist[0].x >= 0.2f ? _accAvg - _aHist[0].y : 0f;
            if (!active) _aHist.Clear();
            float deltaMin = Cfg.WindDeltaMin.Value;
            // A dead zone: |dA| at or below deltaMin gives 0, and the excess keeps its sign,
            // divided by 1.5 and clamped. Example: deltaMin 0.5 and dA 1.4 give 0.6; dA −3 clamps
            // to −1.
            float raw = Mathf.Clamp(((Mathf.Abs(_dA) <= deltaMin ? 0f : (Mathf.Abs(_dA) - deltaMin) * Mathf.Sign(_dA)) / 1.5f), -1f, 1f);
            // Only positive raw feeds _windI, which rises at 8/s and decays at 2.5/s.
            _windI = active && Cfg.WindRush.Value ? Mathf.MoveTowards(_windI, Mathf.Clamp01(Mathf.Max(0f, raw)), dt * (raw > _windI ? 8f : 2.5f)) : 0f;

            Vector3 fwd = ship != null ? ship.transform.forward : Vector3.forward;
            fwd.y = 0f;
            // The last usable flat direction is kept when there is no ship or its forward is
            // vertical.
            if (fwd.sqrMagnitude > 0.0001f) _shiftDir = fwd.normalized;
            // The camera shifts against the ship's forward in proportion to raw, so negative raw
            // moves it forward.
            Vector3 want = active && Cfg.WindRush.Value ? -_shiftDir * (Cfg.WindShift.Value * raw) : Vector3.zero;
            // Frame-rate independent easing: at dt 1/60 the factor is 1−e^(−0.133), about 0.125.
            _shiftNow = Vector3.Lerp(_shiftNow, want, 1f - Mathf.Exp(-dt * 8f));
        }

        private Camera MainCam()
        {
            // The cached camera is looked up again once Unity reports it destroyed.
            if (_mainCam == null)
            {
                if (GameCamera.instance != null) _mainCam = GameCamera.instance.GetComponent<Camera>();
                if (_mainCam == null) _mainCam = Camera.main;
            }
            return _mainCam;
        }

        private void UndoCam(Camera c)
        {
            if (!_camApplied || _cam != c || c == null) return;
            Transform t = c.transform;
            // Each value is restored only if it still equals what ApplyCam set, so changes made
            // since by other code are kept.
            if ((t.position - _appPos).sqrMagnitude < 0.0001f * 0.0001f) t.position = _savedPos; // only if nothing else moved it since
            if (Quaternion.Angle(t.rotation, _appRot) < 0.001f) t.rotation = _savedRot;
            if (Mathf.Abs(c.fieldOfView - _appFov) < 0.0005f) c.fieldOfView = _savedFov;
        }

        internal void ApplyCam()
        {
            Camera c = MainCam();
            if (c == null) return;
            // The previous frame's change is undone first, so shifts and FOV boosts do not pile up
            // frame after frame.
            UndoCam(c);
            _camApplied = false;
            bool shift = _shiftNow.sqrMagnitude > 1e-6f;
            if (!shift && _driveFov <= 0.01f) return;
            Transform tr = c.transform;
            _cam = c;
            // The saved values are the camera state after the undo and before this frame's change.
            _savedFov = c.fieldOfView; _savedPos = tr.position; _savedRot = tr.rotation; _camApplied = true;

            // Tag screen positions are captured before the camera moves, for FixNameTags to
            // compare.
            List<KeyValuePair<Character, Vector3>> tags = TagsBefore(c);
            Player lp = Player.m_localPlayer;
            // The shift is skipped while the camera is within 1.2 m of a point 1.6 m above the
            // local player.
            if (shift && lp != null && Vector3.Distance(tr.position, lp.transform.position + Vector3.up * 1.6f) > 1.2f) tr.position += _shiftNow;
            if (_driveFov > 0.01f) c.fieldOfView = Mathf.Min(_savedFov + _driveFov, 120f);
            // These applied values are what UndoCam compares against next frame.
            _appPos = tr.position; _appRot = tr.rotation; _appFov = c.fieldOfView;
            if (tags != null) FixNameTags(c, tags);
        }

        private void RestoreCam()
        {
            if (_camApplied) UndoCam(_cam);
            _camApplied = false;
        }

        private List<KeyValuePair<Character, Vector3>> TagsBefore(Camera c)
        {
            // Once _tagFail is set, tag following stays off.
            if (_tagFail || HudsF == null || EnemyHud.instance == null) return null;
            try
            {
                // Read as a non-generic IDictionary, so the entry value type need not be known at
                // compile time.
                System.Collections.IDictionary d = HudsF.GetValue(EnemyHud.instance) as System.Collections.IDictionary;
                if (d == null || d.Count == 0) return null;
                List<KeyValuePair<Character, Vector3>> list = new List<KeyValuePair<Character, Vector3>>();
                foreach (System.Collections.DictionaryEntry e in d)
                {
                    Character who = e.Key as Character;
                    if (who == null) continue;
                    // m_gui is resolved from the first entry's runtime type and cached for
                    // FixNameTags.
                    if (_hdGui == null) _hdGui = e.Value.GetType().GetField("m_gui");
                    if (_hdGui == null) { _tagFail = true; return null; }
                    GameObject go = _hdGui.GetValue(e.Value) as GameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    Vector3 scr = c.WorldToScreenPoint(TagPoint(who));
                    list.Add(new KeyValuePair<Character, Vector3>(who, scr));
                }
                return list;
            }
            catch (Exception ex)
            {
                _tagFail = true;
                Log.LogWarning("DifferentStrokes: name-tag follow disabled: " + ex.Message);
                return null;
            }
        }

        private static Vector3 TagPoint(Character ch)
        {
            // FixNameTags projects this same point, so its before and after screen positions are
            // consistent.
            return (ch.IsPlayer() ? ch.GetHeadPoint() : ch.GetTopPoint()) + Vector3.up * 0.3f;
        }

        private void FixNameTags(Camera c, List<KeyValuePair<Character, Vector3>> before)
        {
            try
            {
                System.Collections.IDictionary d = HudsF.GetValue(EnemyHud.instance) as System.Collections.IDictionary;
                if (d == null) return;
                for (int i = 0; i < before.Count; i++)
                {
                    Character who = before[i].Key;
                    if (who == null || !d.Contains(who)) continue;
                    GameObject go = _hdGui.GetValue(d[who]) as GameObject;
                    if (go == null) continue;
                    Vector3 was = before[i].Value;
                    Vector3 now = c.WorldToScreenPoint(TagPoint(who));
                    // A z at or below 0 means behind the camera; such projections are not used.
                    if (was.z <= 0f || now.z <= 0f) continue;
                    Vector3 p = go.transform.position;
                    // Only tags still within 4 px of their pre-move projection are moved, leaving
                    // tags placed elsewhere alone.
                    if (Mathf.Abs(p.x - was.x) > 4f || Mathf.Abs(p.y - was.y) > 4f) continue;
                    // The tag moves by the projection delta. Example: (500,300) before and
                    // (512,296) after moves it +12, −4.
                    go.transform.position = new Vector3(p.x + (now.x - was.x), p.y + (now.y - was.y), p.z);
                }
            }
            catch (Exception ex)
            {
                _tagFail = true;
                Log.LogWarning("DifferentStrokes: name-tag follow disabled: " + ex.Message);
            }
        }
    }
}
