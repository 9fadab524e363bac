using System;
using System.Collections.Generic;

using WelteNia;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using RVRepairVan;
using RVRepairVan.Net;
using Il2CppScheduleOne.Vehicles;
using Newtonsoft.Json;
using RVRepairVan.Persistence;

using UnityEngine;

namespace RVRepairVan.Base
{
    /// <summary>
    /// The other riders. Whoever stands aboard the RV sends their place and
    /// heading in the van's frame a few times a second, owner to host to
    /// everyone; the others draw that player's character there, following the
    /// van as it moves.
    /// </summary>
    [SourceNotice("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://source.example/rvrepairvan, not decompiled code.")]
    internal static class RvRiders
    {
        /// <summary>
        /// Target is the latest chassis-local pose received and Drawn is the eased pose shown. At
        /// is the Time.time of the last pose.
        /// </summary>
        sealed class Rider
        {
            internal int Id;
            internal Vector3 Target;
            internal Vector3 Drawn;
            internal float TargetYaw;
            internal float DrawnYaw;
            internal float At;
            internal bool Have;
            internal bool Drawing;
            internal string Name = "?";
        }

        const float SendEvery = 0.125f;   // eight times a second is enough to follow a drive
        const float StaleAfter = 0.5f;    // then the body says where they are, or they stop
        const float Follow = 15f;
        /// <summary>
        /// X and Z each take 15 bits with a 16384 offset, in millimetres. The range 0..32767 covers
        /// -16.384..+16.383 m.
        /// </summary>
        const int XzOffset = 1 << 14;     // +-16 m around the van, at 1 mm
        const int XzBits = 15;
        /// <summary>
        /// Y takes 13 bits, 0..8191 with a 4096 offset. That covers -4.096..+4.095 m.
        /// </summary>
        const int YOffset = 1 << 12;      // +-4 m vertically
        const int YawBits = 9;            // whole degrees, 0-359
        /// <summary>
        /// Every packed word is non-negative, so -1 in B can only mean "left the van".
        /// </summary>
        const int Clear = -1;

        static readonly Dictionary<int, Rider> _riders = new Dictionary<int, Rider>();
        static float _nextSend;
        static bool _sending;
        static int _failures;

        internal static void Reset()
        {
            _riders.Clear();
            _sending = false;
            _nextSend = 0f;
        }

        // ----- out -----------------------------------------------------------

        internal static void Send(bool onBoard, Transform chassis)
        {
            if (!NetworkBus.Online)
            {
                return;
            }
            Player local = Player.Local;
            int id = local != null && local.NetworkObject != null
                ? local.NetworkObject.ObjectId : Clear;

            // The clear message is sent only once, on the change from sending to not sending.
            if (!onBoard || chassis == null || id < 0)
            {
                if (_sending)
                {
                    _sending = false;
                    Post(id, Clear, 0);
                    Core.Log.Msg("[Riders] the player left the RV - the others " +
                        "place them by the network again.");
                }
                return;
            }
            if (Time.time < _nextSend)
            {
                return;
            }

            _nextSend = Time.time + SendEvery;
            Transform pt = local.transform;
            Vector3 at = chassis.InverseTransformPoint(pt.position);
            // Heading relative to the chassis, brought into 0..360. A value of 359.6 rounds to
            // 360, and the % 360 below makes it 0.
            float yaw = Mathf.Repeat(Mathf.DeltaAngle(0f,
                (Quaternion.Inverse(chassis.rotation) * pt.rotation).eulerAngles.y), 360f);

            // Places beyond the range stick to its edge instead of wrapping. For example, x =
            // 1.234 m packs as 1234 + 16384 = 17618.
            int x = Mathf.Clamp(Mathf.RoundToInt(at.x * 1000f) + XzOffset, 0, 0x7FFF);
            int z = Mathf.Clamp(Mathf.RoundToInt(at.z * 1000f) + XzOffset, 0, 0x7FFF);
            int h = Mathf.Clamp(Mathf.RoundToInt(at.y * 1000f) + YOffset, 0, 0x1FFF);
            // B = x << 15 | z uses 30 bits and C = h << 9 | yaw uses 22, so both stay positive
            // ints.
            Post(id, (x << XzBits) | z,
                (h << YawBits) | Mathf.RoundToInt(yaw) % 360);

            if (!_sending)
            {
                _sending = true;
                Core.Log.Msg("[Riders] the player stands in the RV - sending their " +
                    "place in it to the others.");
            }
        }

        static void Post(int id, int b, int c)
        {
            if (id < 0)
            {
                return;
            }
            // The host broadcasts directly. A client sends only to the host.
            if (NetworkBus.IsServer)
            {
                NetworkBus.BroadcastToAll(RvOp.RiderPose, id, b, c);
            }
            else
            {
                NetworkBus.SendToHost(RvOp.RiderPose, id, b, c);
            }
        }

        // ----- in ------------------------------------------------------------

        internal static void OnPose(RvMsg m)
        {
            Player local = Player.Local;
            int self = local != null && local.NetworkObject != null
                ? local.NetworkObject.ObjectId : Clear;
            // The player's own pose, echoed back, is ignored.
            if (self == m.A)
            {
                return;
            }

            // An entry is created on the first message from a player, even a clear.
            if (!_riders.TryGetValue(m.A, out Rider r))
            {
                r = new Rider { Id = m.A };
                _riders[m.A] = r;
            }

            if (m.B == Clear)
            {
                r.Have = false;
                Stop(r, "they left the RV");
                return;
            }

            // This undoes the packing in Send. B = 17618 << 15 | 16384 decodes to x = 1.234 and z
            // = 0.
            r.Target = new Vector3(
                ((m.B >> XzBits) - XzOffset) / 1000f,
                ((m.C >> YawBits) - YOffset) / 1000f,
                ((m.B & 0x7FFF) - XzOffset) / 1000f);
            r.TargetYaw = m.C & 0x1FF;
            // A rider seen for the first time snaps to the pose instead of easing in from their
            // last pose.
            if (!r.Have)
            {
                r.Drawn = r.Target;       // first sight: do not fly in from the origin
                r.DrawnYaw = r.TargetYaw;
            }
            r.Have = true;
            r.At = Time.time;
        }

        // ----- seeing them ---------------------------------------------------

        /// <summary>
        /// Every frame, once the van has been moved: put each rider where they
        /// last said they stand, in the van's current frame, eased towards it,
        /// and turn them too. The character is found in the local player list
        /// by their network identity, so someone who left the game while stood
        /// aboard stops being drawn.
        /// </summary>
        internal static void Draw()
        {
            if (_riders.Count == 0)
            {
                return;
            }
            LandVehicle chassis = RvMobile.Chassis;
            Il2CppSystem.Collections.Generic.List<Player> players = Player.PlayerList;
            try
            {
                foreach (Rider r in _riders.Values)
                {
                    if (!r.Have)
                    {
                        continue;
                    }
                    if (chassis == null)
                    {
                        r.Have = false;       // the RV is back in its bay
                        Stop(r, "the RV is home");
                        continue;
                    }
                    // 0.5 s is four missed sends at 0.125 s each.
                    if (Time.time - r.At > StaleAfter)
                    {
                        // No place from them lately: leave them to the network
                        // and wait for the next pose before drawing them again.
                        r.Have = false;
                        Stop(r, "no place from them for " + StaleAfter.ToString("0.0") + " s");
                        continue;
                    }

                    Player who = null;
                    if (players != null)
                    {
                        var e = players.GetEnumerator();
                        while (e.MoveNext())
                        {
                            Player p = e.Current;
                            if (p != null && p.NetworkObject != null
                                && p.NetworkObject.ObjectId == r.Id)
                            {
                                who = p;
                                break;
                            }
                        }
                    }
                    if (who == null)
                    {
                        // Have stays true, so the stale check stops this rider after 0.5 s without
                        // poses.
                        continue;             // gone from this game: nothing to draw
                    }
                    r.Name = who.PlayerName;

                    // Easing that does not depend on frame rate. At 60 fps t is about 0.22 and at
                    // 30 fps about 0.39, and both reach the same place in the same time.
                    float t = 1f - Mathf.Exp(-Follow * Time.deltaTime);
                    r.Drawn = Vector3.Lerp(r.Drawn, r.Target, t);
                    r.DrawnYaw = Mathf.LerpAngle(r.DrawnYaw, r.TargetYaw, t);

                    // The stored chassis-local pose is applied in the van's current frame, so
                    // riders follow the van between poses.
                    Transform ct = chassis.transform;
                    who.transform.SetPositionAndRotation(
                        ct.TransformPoint(r.Drawn),
                        ct.rotation * Quaternion.Euler(0f, r.DrawnYaw, 0f));
                    if (!r.Drawing)
                    {
                        r.Drawing = true;
                        Core.Log.Msg("[Riders] drawing " + r.Name + " at their place in the RV (" +
                            r.Drawn.ToString("F2") + ").");
                    }
                }
                _failures = 0;
            }
            catch (Exception e)
            {
                // Only the first failure in a run is logged. One frame that draws without errors
                // starts a new run.
                if (_failures++ == 0)
                {
                    Core.Log.Error("[Riders] drawing the other riders in the RV failed - " +
                        "they may sway while it moves: " + e);
                }
            }
        }

        static void Stop(Rider r, string why)
        {
            // A rider is logged as stopped only once each time they stop being drawn.
            if (!r.Drawing)
            {
                return;
            }
            r.Drawing = false;
            Core.Log.Msg("[Riders] " + r.Name + " is placed by the network again: " + why + ".");
        }
    }

    /// <summary>
    /// Keeps the RV in the save once it has been repaired, even where the game
    /// itself would leave it out.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Property.RV), nameof(Il2CppScheduleOne.Property.RV.ShouldSave))]
    [SourceNotice("RVRepairVan by Example Modder, MIT License. Please read and reuse the source code at https://source.example/rvrepairvan, not decompiled code.")]
    internal static class Rv_ShouldSave_Patch
    {
        static void Postfix(ref bool __result)
        {
            try
            {
                // The postfix only turns false into true, and only for a repaired van. The game's
                // own true is never taken back.
                if (__result)
                {
                    return;
                }
                // Not repaired: vanilla's own answer stays.
                if (!RepairStateStore.GetRepaired())
                {
                    return;
                }
                __result = true;
            }
            catch (Exception e) { Core.Swallowed("RvSaveGuard", e); }
        }
    }
}
