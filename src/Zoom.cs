using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Spyglass
{
    internal static class Zoom
    {
        private const float BlendSpeed = 6f;

        private const float LeanOfLook = 0.4f;
        private const float MaxLean = 30f;
        private const float AimOfLook = 0.6f;
        private const float MaxAim = 45f;
        private const float HeadStill = 0.5f;
        private const float MaxSeatedRight = 75f;
        private const float MaxSeatedLeft = 20f;
        private const float EyeFrom = 0.55f;

        private static float _messageAt;

        // The magnification shows a moment after the last step, not on each.
        private const float MessageDelay = 0.4f;

        private static bool _brokenShown;

        private static bool _raised;
        private static float _blend;
        private static float _magnification;
        private static Camera _camera;

        private sealed class Arm
        {
            /// <summary>
            /// Used for remote players only; the local one eases _blend.
            /// </summary>
            public float Blend;
            public float Magnification;

            /// How far the look is aimed up or down, kept for the hand turn.
            public float Aim;

            /// <summary>
            /// Kept from the IK pass so the late update turns the hand about the same frame.
            /// </summary>
            public Quaternion Facing = Quaternion.identity;

            public readonly Dictionary<HumanBodyBones, Quaternion> Rest =
                new Dictionary<HumanBodyBones, Quaternion>();

            /// Whether the hand IK was set by us.
            public bool HandHeld;
        }

        /// Per-player arm state, for the local player and every remote one
        /// using a spyglass.
        private static readonly Dictionary<Player, Arm> Arms = new Dictionary<Player, Arm>();

        /// <summary>
        /// Creates the entry on first use.
        /// </summary>
        private static Arm ArmOf(Player p)
        {
            if (!Arms.TryGetValue(p, out var a))
                Arms[p] = a = new Arm();
            return a;
        }

        /// <summary>
        /// The eased blend: a blend of 0.25 gives 0.156 and 0.5 gives 0.5.
        /// </summary>
        private static float Eased => Mathf.SmoothStep(0f, 1f, _blend);

        /// Free to zoom when not attached, or when attached to a ship, a
        /// chair or a helm.
        private static bool FreeToZoom(Player p)
        {
            if (!p.IsAttached())
                return true;
            if (p.IsAttachedToShip())
                return true;
            var point = p.GetAttachPoint();
            return point != null &&
                (point.GetComponentInParent<Chair>() ||
                 point.GetComponentInParent<ShipControlls>());
        }

        /// Standing: the body's own rotation. Seated: the seat, with only as
        /// much of the look as the seat allows, toward it.
        private static Quaternion FacingOf(Player p, Transform eye)
        {
            var body = p.transform;
            if (!p.IsAttached() || eye == null)
                return body.rotation;

            var look = eye.forward;
            look.y = 0f;
            // A view pointing almost straight up or down has a horizontal part under 0.1, which
            // gives no usable yaw.
            if (look.sqrMagnitude < 0.01f)
                return body.rotation;

            // With the body at yaw 0 and the look at 100, the seated facing is clamped to 75.
            // Turning left is limited to 20.
            var yaw = Mathf.DeltaAngle(body.eulerAngles.y,
                Quaternion.LookRotation(look).eulerAngles.y);
            return body.rotation *
                Quaternion.Euler(0f, Mathf.Clamp(yaw, -MaxSeatedLeft, MaxSeatedRight), 0f);
        }

        /// Whether the local player is holding the spyglass through a zoom.
        public static bool Raised => _raised;

        public static bool IsSpyglass(Humanoid h)
        {
            var w = h != null ? h.GetCurrentWeapon() : null;
            return w != null && w.m_shared != null &&
                w.m_shared.m_name == SpyglassItem.ItemName;
        }

        public static void Update()
        {
            if (Player.m_localPlayer == null)
            {
                _raised = false;
                // Clearing _sentUp makes the next player's value get published afresh.
                Arms.Clear();
                _sentUp = -1f;
            }
            else if (_raised && !IsSpyglass(Player.m_localPlayer))
            {
                // Switching off the spyglass mid-zoom drops the zoom.
                _raised = false;
            }

            Wear();

            ShowMagnification();
            Publish();
            Others();
            Ping();

            // Raised before the first update (the mod reloaded with block held).
            if (_magnification == 0f)
                _magnification = Plugin.StartMagnification.Value;

            // Wear, messages, publishing, remote arms and pings run above this return so they keep
            // going while the scope is down.
            if (!_raised)
            {
                // Resets once per engagement, so a range change made in the
                // config does not land until the zoom is down.
                if (_blend <= 0f)
                    _magnification = Plugin.StartMagnification.Value;
                return;
            }

            var scroll = UnityEngine.Input.mouseScrollDelta.y;
            if (scroll == 0f)
                scroll = GamepadZoom();
            if (scroll == 0f)
                return;

            // Kept to tell a real change from one stopped by the clamp. The zoom pitch runs from
            // 0.85 at 1.5x to 1.35 at the configured maximum.
            var before = _magnification;
            // The step sets both the grid and the range. With a step of 0.4, 1.5 / 0.4 = 3.75
            // rounds up to 4, so the low end is 1.6; a maximum of 10 gives 10 / 0.4 = 25, so the
            // high end is 10. The 0.001 stops float error from pushing an exact multiple one step
            // past the grid.
            var step = Plugin.MagnificationStep.Value;

            // Both bounds snap to the step grid, so the ends the setting
            // names are the ends you can reach.
            var low = Mathf.Ceil(1.5f / step - 0.001f) * step;
            // Kept at least at low, so a maximum set below 1.5 cannot leave high under low and
            // make the clamp range invalid.
            var high = Mathf.Max(low,
                Mathf.Floor(Plugin.MaxMagnification.Value / step + 0.001f) * step);

            // Rounding after the step puts the value back on the grid even when the wheel reports
            // a fractional delta or the step was changed since the last zoom.
            _magnification = Mathf.Clamp(
                Mathf.Round((_magnification + scroll * step) / step) * step,
                low, high);

            // The zoom noise belongs to the scope adjusting. A change at the
            // clamp is not a movement and makes none.
            if (!Mathf.Approximately(before, _magnification))
                Sound.Play(Plugin.ZoomSound.Value,
                    0.85f + 0.5f * Mathf.InverseLerp(
                        1.5f, Plugin.MaxMagnification.Value, _magnification),
                    0.5f);

            // Each step pushes the message back, so it shows once, 0.4 s after the last step.
            if (!Mathf.Approximately(before, _magnification))
                _messageAt = Time.time + MessageDelay;
        }

        /// The gamepad has no wheel, so the shoulder buttons step the zoom.
        private static float GamepadZoom()
        {
            if (!ZInput.IsGamepadActive())
                return 0f;
            if (ZInput.GetButtonDown("JoyRBumper"))
                return 1f;
            if (ZInput.GetButtonDown("JoyLBumper"))
                return -1f;
            return 0f;
        }

        private static void ShowMagnification()
        {
            // Zero means no message is pending.
            if (_messageAt <= 0f)
                return;

            if (!_raised || Player.m_localPlayer == null)
            {
                _messageAt = 0f;
                return;
            }
            // Dropped without showing if the scope was lowered before the delay ran out.
            if (Time.time < _messageAt)
                return;

            _messageAt = 0f;

            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                Nick.Shared.Translations.T("melvorio_spyglass_magnification", _magnification.ToString("0.#")));
        }

        /// <summary>
        /// A hash that is the same on every client, which the shared ZDO key needs to be.
        /// </summary>
        private static readonly int UpKey =
            "melvorio_spyglass_up".GetStableHashCode();
        private static float _sentUp = -1f;

        private static readonly FieldInfo AnimatorField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharacter =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        private static readonly FieldInfo AnimVisField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_visEquipment");

        private static readonly FieldInfo LookAtWeightField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_lookAtWeight");
        private static readonly FieldInfo BodyLookField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_bodyLookWeight");
        private static readonly FieldInfo HeadLookField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_headLookWeight");
        private static readonly FieldInfo EyeLookField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_eyeLookWeight");
        private static readonly FieldInfo LookClampField =
            AccessTools.Field(typeof(CharacterAnimEvent), "m_lookClamp");

        private static readonly AccessTools.FieldRef<Character, ZNetView> NView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// The object held in the right hand.
        private static readonly FieldInfo RightItemField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        private static void Publish()
        {
            var me = Player.m_localPlayer;
            if (me == null)
                return;

            // Rounded so the shared value only changes when the
            // magnification does.
            var up = _raised
                ? Mathf.Round(_magnification * 100f) / 100f
                : 0f;
            // _sentUp starts at -1, which no real value equals, so the first call after a reset
            // always writes.
            if (up == _sentUp)
                return;

            var view = NView(me);
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // _sentUp is left alone here, so the write is tried again next frame once the ZDO is
            // there.
            if (zdo == null)
                return;

            zdo.Set(UpKey, up);
            _sentUp = up;
        }

        /// Follows every remote player's shared magnification, blending
        /// their arm and playing their sounds.
        private static void Others()
        {
            var me = Player.m_localPlayer;
            if (me == null)
                return;

            var all = Player.GetAllPlayers();
            foreach (var p in all)
            {
                if (p == null || p == me)
                    continue;

                var view = NView(p);
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null)
                    continue;

                var up = zdo.GetFloat(UpKey, 0f);
                // Players who never raised a scope get no entry. Once tracked, a player stays
                // tracked at zero, so their arm can ease down and their lower sound can play.
                if (up <= 0f && !Arms.ContainsKey(p))
                    continue;

                var arm = ArmOf(p);
                var before = arm.Magnification;
                arm.Magnification = up;

                // The zoom noise belongs to whoever is on the scope, heard
                // from within earshot.
                var earshot = Plugin.OthersSounds.Value &&
                    (p.transform.position - me.transform.position).sqrMagnitude <
                        Plugin.HearRange.Value * Plugin.HearRange.Value;
                if (earshot)
                {
                    // Between an eye and a hand.
                    var at = p.transform.position + Vector3.up * 1.4f;
                    // A newly tracked player starts at magnification 0, so their first raise is
                    // heard.
                    if (before <= 0f && up > 0f)
                        Sound.PlayAt(Plugin.RaiseSound.Value, at, 1.1f, 1f);
                    else if (before > 0f && up <= 0f)
                        Sound.PlayAt(Plugin.LowerSound.Value, at, 0.85f, 1f);
                    else if (before > 0f && up > 0f && !Mathf.Approximately(before, up))
                        Sound.PlayAt(Plugin.ZoomSound.Value, at,
                            0.85f + 0.5f * Mathf.InverseLerp(
                                1.5f, Plugin.MaxMagnification.Value, up),
                            0.5f);
                }

                // Remote blends move at the same rate as the local one: 1/6 s from down to fully
                // up.
                arm.Blend = Mathf.MoveTowards(
                    arm.Blend, up > 0f ? 1f : 0f, BlendSpeed * Time.deltaTime);
            }

            // Disconnected or left the world: without this the dictionary
            // grows for the rest of the session.
            var gone = new List<Player>();
            // Removal is done after the loop, because a dictionary cannot be changed while it is
            // being enumerated. The null test also catches destroyed players.
            foreach (var p in Arms.Keys)
                if (p == null || (p != me && !all.Contains(p)))
                    gone.Add(p);
            foreach (var p in gone)
                Arms.Remove(p);
        }

        /// One ping aimed from the camera down the scope, so the place
        /// reached for is the place meant. The ray stops at whatever lies in
        /// it.
        private static readonly string[] PingLayers =
        {
            "Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "character", "vehicle",
        };
        private static float _lastPing = float.NegativeInfinity;

        private static void Ping()
        {
            if (!_raised || Plugin.PingKey.Value == KeyCode.None)
                return;

            if (!UnityEngine.Input.GetKeyDown(Plugin.PingKey.Value))
            {
                if (!ZInput.IsGamepadActive() || !ZInput.GetButtonDown("JoyAttack"))
                    return;
            }
            // The cooldown only starts on a successful ping, so a miss can be retried at once.
            if (Time.time - _lastPing < Plugin.PingCooldown.Value)
                return;

            var me = Player.m_localPlayer;
            var cam = _camera != null ? _camera : Camera.main;
            if (me == null || cam == null || Chat.instance == null)
                return;

            if (!FindTarget(new Ray(cam.transform.position, cam.transform.forward),
                    me, Plugin.PingRange.Value, out var point))
            {
                me.Message(MessageHud.MessageType.TopLeft, Nick.Shared.Translations.T("melvorio_spyglass_noping"));
                return;
            }

            _lastPing = Time.time;

            // Chat lays the pin and tells it to the others.
            Chat.instance.SendPing(point);
        }

        /// Colliders only reach as far as the world is loaded, so past them
        /// the ray is marched against the ground height instead.
        /// Steps forward until the ray comes down to the ground, then
        /// bisects: the last point above it and the first point below it are
        /// where the ray meets the slope. Below the water line the surface is
        /// somewhere else, so the water itself is a level to beat.
        private static bool FindTarget(Ray ray, Player me, float range, out Vector3 point)
        {
            var hits = Physics.RaycastAll(
                ray, range,
                LayerMask.GetMask(PingLayers),
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted to take the nearest one.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (var h in hits)
            {
                // The player's own colliders lie on the ray from an eye-level camera, so they are
                // passed over.
                if (h.collider.GetComponentInParent<Player>() == me)
                    continue;
                point = h.point;
                return true;
            }

            point = default;
            if (ZoneSystem.instance == null)
                return false;

            var water = ZoneSystem.instance.m_waterLevel;
            const float Step = 20f;

            // Starts at the ray origin, so if the first 20 m step is already under the ground, the
            // bisection searches between the camera and that step.
            var above = 0f;
            for (var d = Step; d <= range; d += Step)
            {
                var at = ray.GetPoint(d);
                if (at.y > Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), water))
                {
                    above = d;
                    continue;
                }

                var below = d;
                // Each halving shrinks the 20 m bracket, so eight passes leave it at 20 / 256,
                // about 0.08 m.
                for (var i = 0; i < 8; i++)
                {
                    var mid = (above + below) * 0.5f;
                    var m = ray.GetPoint(mid);
                    if (m.y > Mathf.Max(ZoneSystem.instance.GetGroundHeight(m), water))
                        above = mid;
                    else
                        below = mid;
                }
                // The point on the ground side of the bracket is returned, so the pin is never
                // left hanging in the air.
                point = ray.GetPoint(below);
                return true;
            }
            return false;
        }

        /// The wielded spyglass when it can wear out; null otherwise.
        private static ItemDrop.ItemData WearingItem(Humanoid h)
        {
            var item = h != null ? h.GetCurrentWeapon() : null;
            if (item == null || item.m_shared == null
                || item.m_shared.m_name != SpyglassItem.ItemName
                || !item.m_shared.m_useDurability)
                return null;
            return item;
        }

        /// How worn the wielded spyglass is. Zero while the scope is sound.
        private static float CurrentWear()
        {
            var item = WearingItem(Player.m_localPlayer);
            // At 75% durability this gives 0.25.
            return item == null
                ? 0f
                : 1f - Mathf.Clamp01(item.GetDurabilityPercentage());
        }

        /// Durability is stock's own, so repairing the spyglass undoes the
        /// wear.
        private static void Wear()
        {
            if (!_raised || _blend < 0.9f || Plugin.WearSeconds.Value <= 0f)
                return;

            var item = WearingItem(Player.m_localPlayer);
            if (item == null || item.m_durability <= 0f)
                return;

            var before = item.m_durability;
            // One durability point is lost per WearSeconds of full zoom. It never goes below zero.
            item.m_durability = Mathf.Max(
                0f, item.m_durability - Time.deltaTime / Plugin.WearSeconds.Value);

            // Only the inventory's change event refreshes an open panel's
            // durability.
            if (Mathf.FloorToInt(before) != Mathf.FloorToInt(item.m_durability))
                Player.m_localPlayer.GetInventory().m_onChanged?.Invoke();

            // Plays once, since the next frame returns early on zero durability.
            if (item.m_durability <= 0f)
                Sound.Play(Plugin.BreakSound.Value, 1f, 1f);
        }

        /// Zeroes the shared magnification and puts the view back.
        public static void Reset()
        {
            _raised = false;
            _sentUp = -1f;
            // With _raised false and _sentUp at -1, this publishes zero so others see the scope go
            // down.
            Publish();

            Arms.Clear();
            _blend = 0f;
            ShowBody();
            RestoreDetail();
            Lens.Reset();
        }

        // Renderers of the local body hidden while looking from the eyes.
        private static readonly List<Renderer> Hidden = new List<Renderer>();

        private static void HideBody()
        {
            // A non-empty list means the body is already hidden, so renderers are never recorded
            // twice.
            if (Hidden.Count > 0 || Player.m_localPlayer == null)
                return;

            var visual = Player.m_localPlayer.GetVisual();
            if (visual == null)
                return;

            // Arms too: at a shallow depressed angle the sleeves would fill
            // the bottom of the lens.
            var all = visual.GetComponentsInChildren<Renderer>();
            foreach (var r in all)
            {
                // Renderers that were already off are not recorded, so ShowBody never turns on one
                // that something else turned off.
                if (r == null || !r.enabled)
                    continue;
                r.enabled = false;
                Hidden.Add(r);
            }
        }

        private static void ShowBody()
        {
            foreach (var r in Hidden)
                if (r != null)
                    r.enabled = true;
            Hidden.Clear();
        }

        /// Narrows the field of view so that its half-angle tangent is
        /// divided by the magnification.
        private static float ZoomedFov(float baseFov)
        {
            // A magnification below 1 would widen the view, so it is held at 1 or more.
            var m = Mathf.Max(1f, _magnification);
            // With a 60 degree base view and 4x, tan(30) = 0.577 becomes 0.144, and the view is 2
            // * atan(0.144) = about 16.4 degrees. Taking the tangent keeps the centre of the image
            // scaled by exactly the magnification.
            return 2f * Mathf.Atan(Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) / m)
                * Mathf.Rad2Deg;
        }

        // The LOD bias before the zoom raised it; negative while untouched.
        private static float _baseLodBias = -1f;

        private static void FarDetail()
        {
            if (_blend <= 0f)
            {
                RestoreDetail();
                return;
            }

            // Captured once, at the start of the zoom, so later frames do not compound the raise.
            if (_baseLodBias < 0f)
                _baseLodBias = QualitySettings.lodBias;

            // With a bias of 1 and FarSight 3, half way through the blend gives a bias of 2.
            QualitySettings.lodBias =
                _baseLodBias * Mathf.Lerp(1f, Plugin.FarSight.Value, Eased);
        }

        private static void RestoreDetail()
        {
            if (_baseLodBias < 0f)
                return;
            QualitySettings.lodBias = _baseLodBias;
            _baseLodBias = -1f;
        }

        /// Swallows the release of "JoyHide" while the scope is up.
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp), new[] { typeof(string) })]
        private static class ZInput_GetButtonUp
        {
            private static void Postfix(string name, ref bool __result)
            {
                if (__result && _raised && name == "JoyHide")
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class Player_SetControls
        {
            // The block input raises the scope; while the spyglass is
            // wielded every attack and block input is swallowed.
            private static void Prefix(Player __instance,
                ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold,
                ref bool run)
            {
                if (__instance != Player.m_localPlayer)
                    return;

                if (!IsSpyglass(__instance))
                {
                    _raised = false;
                    return;
                }

                // A broken spyglass cannot be raised; the notice shows once
                // per press.
                var want = block || blockHold || Plugin.HoldPose.Value;
                var item = WearingItem(__instance);
                // A broken spyglass counts only when it can wear out. WearingItem is null
                // otherwise, so a spyglass without durability always raises.
                if (want && item != null && item.m_durability <= 0f)
                {
                    if (!_brokenShown)
                        __instance.Message(
                            MessageHud.MessageType.Center, Nick.Shared.Translations.T("melvorio_spyglass_broken"));
                    _brokenShown = true;
                    want = false;
                }
                else if (!block && !blockHold)
                {
                    _brokenShown = false;
                }

                // Kept to find the edge where the scope goes up or down, so each sound plays once
                // per change.
                var was = _raised;

                // No zoom while placing, in a cutscene, or attached to
                // anything but a seat or a ship.
                _raised = want &&
                    !__instance.InPlaceMode() &&
                    FreeToZoom(__instance) &&
                    !__instance.InCutscene();

                // No running with the scope up on a gamepad.
                if (_raised && ZInput.IsGamepadActive())
                    run = false;

                if (_raised && !was)
                    Sound.Play(Plugin.RaiseSound.Value, 1.1f, 1f);
                else if (!_raised && was)
                    Sound.Play(Plugin.LowerSound.Value, 0.85f, 1f);

                // Cleared whether or not the scope is up, so a wielded spyglass never attacks or
                // blocks.
                attack = attackHold = secondaryAttack = secondaryAttackHold =
                    block = blockHold = false;
            }
        }

        // The body turns with the camera while the spyglass is up.
        [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
        private static class Player_AlwaysRotateCamera
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (_raised && __instance == Player.m_localPlayer)
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class GameCamera_UpdateCamera
        {
            // Eases the blend toward the scope and hides the body once the
            // view is close to the eyes.
            private static void Prefix()
            {
                var raised = _raised ? 1f : 0f;
                // At 6 per second a full raise or lower takes about 0.17 s. The body hides once
                // the blend passes 0.55.
                _blend = Mathf.MoveTowards(_blend, raised, BlendSpeed * Time.deltaTime);

                if (_blend >= EyeFrom && Plugin.LookFromEyes.Value)
                    HideBody();
                else
                    ShowBody();
            }

            private static void Postfix(GameCamera __instance)
            {
                // These run before the early return, so the LOD bias and lens are put back on the
                // frame the blend reaches zero.
                FarDetail();
                Lens.Show(Eased, true, Plugin.CrackedLens.Value, CurrentWear());

                if (_blend <= 0f)
                    return;

                if (_camera == null)
                    _camera = __instance.GetComponent<Camera>();
                if (_camera == null)
                    return;

                var zoomed = Mathf.Lerp(__instance.m_fov, ZoomedFov(__instance.m_fov), Eased);
                _camera.fieldOfView = zoomed;

                // The sky camera keeps the same view.
                if (__instance.m_skyCamera != null)
                    __instance.m_skyCamera.fieldOfView = zoomed;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        private static class GameCamera_GetCameraPosition
        {
            private static void Postfix(ref Vector3 pos)
            {
                var me = Player.m_localPlayer;
                if (_blend <= 0f || !Plugin.LookFromEyes.Value || me == null ||
                    me.m_eye == null)
                    return;

                // Just ahead of the eye: pulled back it is the old
                // over-the-shoulder framing, at the eye itself some of the
                // camera is inside the skull.
                var eyes = me.m_eye.position + me.m_eye.forward * 0.12f;
                // This is blended by the same eased amount as the field of view, so the move to
                // the eye and the zoom happen together.
                pos = Vector3.Lerp(pos, eyes, Eased);
            }
        }

        // Fog thins with the zoom so the far view stays clear.
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static class EnvMan_SetEnv
        {
            private static void Postfix()
            {
                if (_blend > 0f)
                    RenderSettings.fogDensity *=
                        1f - Plugin.ClearAir.Value * Eased;
            }
        }

        /// The bones whose pose is remembered while the player stands still
        /// and eased back toward it under the scope.
        private static readonly HumanBodyBones[] Locked =
        {
            HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.UpperChest, HumanBodyBones.Neck,
            HumanBodyBones.RightShoulder,
        };

        /// The only bones that carry the lean.
        private static readonly HumanBodyBones[] Leaning =
            { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest };

        /// Leans the torso with the look and pegs the right hand ahead of
        /// the head, for the local player and for remote ones.
        [HarmonyPatch(typeof(CharacterAnimEvent), "OnAnimatorIK")]
        internal static class CharacterAnimEvent_OnAnimatorIK
        {
            /// Records the pose of the locked bones while the player stands
            /// still on the ground.
            private static void RememberRest(Player p, Arm arm, Animator animator)
            {
                // Only a still, standing pose is recorded, so walking, crouching or swimming never
                // becomes the pose the torso eases back to.
                if (!p.IsOnGround() || p.IsCrouching() || p.IsSwimming() ||
                    p.IsAttached() || p.GetVelocity().magnitude > 0.2f)
                    return;

                foreach (var bone in Locked)
                {
                    var t = animator.GetBoneTransform(bone);
                    if (t != null)
                        arm.Rest[bone] = t.localRotation;
                }
            }

            /// Leans the spine with the look, easing the locked bones back
            /// to their rest pose. Gives the lean, the aim and where the head
            /// ends up.
            private static bool Torso(Player who, Arm arm, Animator animator, Transform eye,
                float weight, out float tilt, out float aim, out Vector3 headAt)
            {
                // Degrees from level the view points up; down, held signed,
                // is what the lean reads.
                var look = Mathf.Asin(Mathf.Clamp(eye.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
                look = Mathf.Clamp(look, -70f, 70f);

                // Looking 50 degrees down gives a lean of 20 and an aim of 30. Looking up 70 gives
                // -28 and -42. Both scale with the weight, so they grow with the blend.
                tilt = Mathf.Clamp(-look * LeanOfLook, -MaxLean, MaxLean) * weight;
                aim = Mathf.Clamp(-look * AimOfLook, -MaxAim, MaxAim) * weight;

                var head = animator.GetBoneTransform(HumanBodyBones.Head);
                var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                headAt = head != null ? head.position : Vector3.zero;

                if (head == null || hips == null)
                    return false;

                // The chain from the hips up to the head.
                var torso = new List<Transform>();
                for (var bone = head; bone != null && bone != hips; bone = bone.parent)
                    torso.Add(bone);
                // The head must sit somewhere below the hips. If the walk ran to the root without
                // meeting them, the chain is unusable.
                if (torso.Count == 0 || torso[torso.Count - 1].parent != hips)
                    return false;
                torso.Reverse();

                var owner = new Dictionary<Transform, HumanBodyBones>();
                foreach (var bone in Locked)
                {
                    var t = animator.GetBoneTransform(bone);
                    if (t != null)
                        owner[t] = bone;
                }

                // Split its way along the shortest chain that holds the arm
                // up, so a humanoid with no UpperChest leans exactly as far
                // as one with.
                var carriers = 0;
                foreach (var bone in torso)
                    if (owner.TryGetValue(bone, out var which) && Array.IndexOf(Leaning, which) >= 0)
                        carriers++;
                // With Spine, Chest and UpperChest, a lean of 20 gives about 6.7 degrees to each
                // bone. With no UpperChest it gives 10 to each of the other two, so the total
                // stays 20. If none are found, the share is zero and nothing leans.
                var share = carriers > 0 ? tilt / carriers : 0f;

                // Walk the rotation up from the hips, so each bone's world
                // rotation includes the changes made below it.
                var axis = who.transform.right;
                var at = hips.position;
                var rotation = hips.rotation;
                foreach (var bone in torso)
                {
                    // The head's new position is worked out here, because the bone transforms do
                    // not reflect SetBoneLocalRotation until the animator applies it.
                    at += rotation * Vector3.Scale(bone.localPosition, bone.parent.lossyScale);

                    var local = bone.localRotation;
                    var ours = owner.TryGetValue(bone, out var which);
                    // The rest pose is only blended in when not seated, so a seat keeps its own
                    // animated pose.
                    if (ours && !who.IsAttached() && arm.Rest.TryGetValue(which, out var rest))
                        local = Quaternion.Slerp(local, rest, weight);
                    var target = rotation * local;

                    if (ours && Array.IndexOf(Leaning, which) >= 0)
                    {
                        target = Quaternion.AngleAxis(share, axis) * target;
                        local = Quaternion.Inverse(rotation) * target;
                    }
                    if (ours)
                        animator.SetBoneLocalRotation(which, local);
                    rotation = target;
                }

                // Where the head ends up after the changes.
                headAt = at;

                // The shoulder is off the chain, so it is eased back to its
                // rest on its own.
                var shoulder = animator.GetBoneTransform(HumanBodyBones.RightShoulder);
                if (shoulder != null && !who.IsAttached() &&
                    arm.Rest.TryGetValue(HumanBodyBones.RightShoulder, out var restShoulder))
                    animator.SetBoneLocalRotation(
                        HumanBodyBones.RightShoulder,
                        Quaternion.Slerp(shoulder.localRotation, restShoulder, weight));

                return true;
            }

            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (Player.m_localPlayer == null)
                    return;

                var who = AnimCharacter.Invoke(__instance) as Player;
                if (who == null)
                    return;

                var animator = AnimatorField?.GetValue(__instance) as Animator;
                if (animator == null)
                    return;

                var mine = who == Player.m_localPlayer;

                // The local arm follows the wielded spyglass, a remote one
                // its shared blend.
                Arm arm;
                float weight;
                if (mine)
                {
                    arm = ArmOf(who);
                    weight = Plugin.RaiseArm.Value && IsSpyglass(who) ? Eased : 0f;
                }
                else if (Arms.TryGetValue(who, out arm))
                {
                    weight = Plugin.RaiseArm.Value && Plugin.OthersArm.Value
                        ? Mathf.SmoothStep(0f, 1f, arm.Blend)
                        : 0f;
                }
                else
                {
                    return;
                }

                StillHead(__instance, animator,
                    who.IsAttached() ? 0f : weight);

                // The rest pose is only recorded while the scope is down, so the scope's own pose
                // is never stored as rest.
                if (weight <= 0f)
                {
                    RememberRest(who, arm, animator);

                    // The hand IK is released once, on the way out.
                    if (arm.HandHeld)
                        Hand(animator, 0f);
                    // Cleared every frame while down, so the release above only happens on the
                    // first frame after the scope drops.
                    arm.HandHeld = false;
                    return;
                }

                var hand = animator.GetBoneTransform(HumanBodyBones.RightHand);

                // The item in the right hand, read off the wielder's own
                // VisEquipment.
                var visualEquipment = AnimVisField?.GetValue(__instance) as VisEquipment;
                var right = visualEquipment != null
                    ? RightItemField?.GetValue(visualEquipment) as GameObject
                    : null;

                var eye = who.m_eye;
                if (hand == null || right == null || eye == null)
                    return;

                if (!Torso(who, arm, animator, eye, weight,
                        out var tilt, out var aim, out var head))
                    return;

                // The facing, turned by the lean and by the aim.
                arm.Facing = FacingOf(who, eye);
                var view = arm.Facing * Vector3.right;
                var onLook = Quaternion.AngleAxis(tilt, view) * arm.Facing;
                var gaze = Quaternion.AngleAxis(aim, view) * arm.Facing;

                // Kept for the hand turn in the late update.
                arm.Aim = aim;

                // The turn that lines the held item up with the aim.
                var cradle = Aim(gaze, right.transform);

                // Where the hand goes: offset from the head along the lean,
                // less the item's offset from the hand.
                var at = head + onLook * new Vector3(
                    Plugin.HandRight.Value, Plugin.HandUp.Value, Plugin.HandForward.Value);

                var from = right.transform.position - hand.position;
                // The target is where the held item should be, not the hand. The item's offset
                // from the hand is turned by the same cradle that the late update applies, so the
                // item itself lands at the target.
                animator.SetIKPosition(AvatarIKGoal.RightHand, at - cradle * from);

                // The elbow hint, out from the hand along the lean.
                animator.SetIKHintPosition(AvatarIKHint.RightElbow,
                    at + onLook * new Vector3(
                        Plugin.ElbowOut.Value, -Plugin.ElbowDown.Value, -0.05f));

                Hand(animator, weight);

                arm.HandHeld = true;
            }

            private static void StillHead(CharacterAnimEvent e, Animator animator, float amount)
            {
                if (amount <= 0f || LookAtWeightField == null ||
                    BodyLookField == null || HeadLookField == null ||
                    EyeLookField == null || LookClampField == null)
                    return;

                // At full amount the look-at weight is halved, so the head follows the view only
                // half as much. The other look weights are passed through unchanged.
                var look = (float)LookAtWeightField.GetValue(e) * (1f - HeadStill * amount);
                animator.SetLookAtWeight(look,
                    (float)BodyLookField.GetValue(e),
                    (float)HeadLookField.GetValue(e),
                    (float)EyeLookField.GetValue(e),
                    (float)LookClampField.GetValue(e));
            }

            /// The turn that brings the item to face along the frame, flipped
            /// and rolled by the configured hand roll.
            internal static Quaternion Aim(Quaternion frame, Transform item)
            {
                // The item is flipped half a turn about its up axis, then rolled by HandRoll,
                // before it is lined up with the frame.
                var gaze = frame * Quaternion.Euler(0f, 180f, 0f) *
                    Quaternion.Euler(0f, 0f, Plugin.HandRoll.Value);
                return gaze * Quaternion.Inverse(item.rotation);
            }

            private static void Hand(Animator animator, float weight)
            {
                animator.SetIKPositionWeight(AvatarIKGoal.RightHand, weight);
                // Rotation weight stays zero because the hand's turn is applied after the
                // animation, in CustomLateUpdate.
                animator.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f);
                animator.SetIKHintPositionWeight(AvatarIKHint.RightElbow, weight);
            }
        }

        /// The hand turn is applied after the animation has run, since the
        /// IK leaves the hand's rotation alone.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomLateUpdate")]
        private static class CharacterAnimEvent_CustomLateUpdate
        {
            private static void Postfix(CharacterAnimEvent __instance)
            {
                if (Player.m_localPlayer == null || !Plugin.RaiseArm.Value)
                    return;

                var who = AnimCharacter.Invoke(__instance) as Player;
                Arm arm;
                if (who == null || !Arms.TryGetValue(who, out arm) || !arm.HandHeld)
                    return;

                var mine = who == Player.m_localPlayer;
                if (mine ? !IsSpyglass(who) : !Plugin.OthersArm.Value)
                    return;

                var animator = AnimatorField?.GetValue(__instance) as Animator;
                var visualEquipment = AnimVisField?.GetValue(__instance) as VisEquipment;
                var right = visualEquipment != null
                    ? RightItemField?.GetValue(visualEquipment) as GameObject
                    : null;
                var hand = animator != null
                    ? animator.GetBoneTransform(HumanBodyBones.RightHand)
                    : null;
                if (hand == null || right == null)
                    return;

                // Turned about the hand that grips it, by the aim kept in
                // the IK pass.
                var gaze = Quaternion.AngleAxis(arm.Aim, arm.Facing * Vector3.right) * arm.Facing;
                var cradle = CharacterAnimEvent_OnAnimatorIK.Aim(gaze, right.transform);

                var weight = mine ? Eased : Mathf.SmoothStep(0f, 1f, arm.Blend);
                // The turn is put on top of the world rotation and scaled by the blend from no
                // turn to the full cradle, so the item eases in and out with the zoom.
                hand.rotation = Quaternion.Slerp(Quaternion.identity, cradle, weight) * hand.rotation;
            }
        }
    }
}
