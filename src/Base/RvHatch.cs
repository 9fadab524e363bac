using System.Collections;
using System.Collections.Generic;
using WelteNia;
using WelteNia.Localization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using RVRepairVan.Managers;
using RVRepairVan.Net;
using UnityEngine;

namespace RVRepairVan.Base
{
    /// <summary>
    /// The roof hatch.
    ///
    /// rv/Main/RoofPanel/Hatch is the lid. The model ships it propped open; this class
    /// measures its hinge and swings it open and shut for the lifetime of that model. It
    /// also keeps the state in step between the host and the clients.
    ///
    /// The lid's renderers are part of a static batch, which does not follow the moved
    /// transform. They are switched off with forceRenderingOff and redrawn every frame with
    /// Graphics.DrawMesh at the lid's current pose.
    /// </summary>
    [SourceNotice("RVRepairVan by the mod author, MIT License. Please read and reuse the source code at https://source.example/RVRepairVan, not decompiled code.")]
    internal static class RvHatch
    {
        private const string HatchPath = "rv/Main/RoofPanel/Hatch";
        private const string PromptName = "RVRepairVan_HatchPrompt";
        private const float SwingSeconds = 0.7f;
        private const float PromptBelowCeiling = 0.04f;

        private static Transform _hatch;
        private static Transform _model;
        private static Vector3 _openPos;
        private static Vector3 _closedPos;
        private static Vector3 _pivot;
        private static Vector3 _seat;
        private static Bounds _shutInMain;
        private static InteractableObject _prompt;
        private static object _loop;
        private static bool _openBeforeDrive;

        private static readonly List<Part> _parts = new List<Part>();
        private static Quaternion _openRot = Quaternion.identity;
        private static Quaternion _closedRot = Quaternion.identity;
        private static Quaternion _swing = Quaternion.identity;
        private static float _seatUp = 0.15f;
        private static float _seatOut = 0.055f;
        private static bool _open = true;
        private static float _t = 1f;

        internal static bool IsOpen => _open;

        /// <summary>While set, the redrawn lid is not drawn (the model is being blinked).</summary>
        internal static bool Hidden { get; set; }

        /// <summary>Called while the model exists: find the hatch on the current model
        /// instance and set it up when there is a new model.</summary>
        /// <param name="modelAtHome">Whether the model is at home; the hatch is only set up
        /// there.</param>
        internal static void Ensure(bool modelAtHome)
        {
            try
            {
                Transform model = RVManager.Model;

                if (model == null)
                {
                    return;
                }

                // Pointers are compared so that a new model instance is detected even when the
                // managed wrapper differs. The same instance is left as it is.
                if (_hatch != null
                    && _model != null
                    && _model.Pointer == model.Pointer)
                {
                    return;
                }

                if (RVManager.IsDestroyed())
                {
                    return;
                }

                if (!modelAtHome)
                {
                    Core.Log.Msg("[Hatch] the RV is away from home - the hatch is set up when it is back on its spot or on its chassis.");
                    return;
                }

                Transform hatch = model.Find(HatchPath);

                if (hatch == null)
                {
                    Core.Log.Warning("[Hatch] '" + HatchPath + "' not found on the RV model - the roof hatch cannot be opened or shut.");
                    return;
                }

                Transform main = model.Find("rv/Main");

                if (main == null)
                {
                    Core.Log.Warning("[Hatch] 'rv/Main' not found on the RV model - the roof hatch cannot be opened or shut.");
                    return;
                }

                // Release runs before measuring, so the stale lid goes back to its stock open
                // pose, its renderers are switched back on, and the old prompt is destroyed.
                Release();

                if (!MeasureHinge(main, hatch))
                {
                    return;
                }

                // The lid starts open with _t at 1, matching the stock propped pose that was just
                // measured.
                _model = model;
                _hatch = hatch;
                _open = true;
                _t = 1f;

                int renderers = TakeRenderers(hatch);
                _prompt = MakePrompt(main, hatch);

                // Only one loop runs. SetLocal also starts one when needed, and Loop clears _loop
                // itself once _hatch is null.
                if (_loop == null)
                {
                    _loop = MelonLoader.MelonCoroutines.Start(Loop());
                }

                Core.Log.Msg("[Hatch] roof hatch ready: " + renderers + " batched renderer(s) redrawn, prompt " + ((_prompt != null) ? "built" : "missing") + ".");
            }
            catch (System.Exception ex)
            {
                Core.Log.Error("[Hatch] setting up the roof hatch failed: " + ex);
            }
        }

        internal static void Reset()
        {
            if (_loop != null)
            {
                MelonLoader.MelonCoroutines.Stop(_loop);
                _loop = null;
            }

            _parts.Clear();
            _hatch = null;
            _model = null;
            _prompt = null;
            // The state returns to the stock open pose, matching a model that has not been
            // measured yet.
            _open = true;
            _openBeforeDrive = false;
            _t = 1f;
        }

        private static void Release()
        {
            if (_hatch != null)
            {
                _hatch.localPosition = _openPos;
                _hatch.localRotation = _openRot;
            }

            foreach (Part part in _parts)
            {
                if (part.Renderer != null)
                {
                    part.Renderer.forceRenderingOff = false;
                }
            }

            _parts.Clear();

            if (_prompt != null)
            {
                Object.Destroy(_prompt.gameObject);
            }

            _prompt = null;
            _hatch = null;
        }

        /// <summary>
        /// Derive the hinge and the open and shut poses from the lid's box collider in the
        /// model. The lid is propped open. Its hinge is the rear edge. The shut pose swings
        /// it about that edge until it lies along rv/Main's forward axis, and then shifts it
        /// by the seat offset.
        /// </summary>
        private static bool MeasureHinge(Transform main, Transform hatch)
        {
            BoxCollider box = hatch.GetComponent<BoxCollider>();

            if (box == null)
            {
                Core.Log.Warning("[Hatch] the lid has no box collider - it cannot be measured and stays as it is.");
                return false;
            }

            Vector3 size = Vector3.Scale(box.size, hatch.lossyScale);

            // The lid's short axis is its thickness.
            int thick = (size.x <= size.y && size.x <= size.z) ? 0 : (size.y <= size.z ? 1 : 2);

            Vector3 fwd = Vector3.forward;

            Vector3 lid = InMain(main, hatch, thick);

            // The normal is flipped to point along +z in rv/Main, so the lean angle and the swing
            // direction come out the same whatever the model's face winding.
            if (lid.z < 0f)
            {
                lid = -lid;
            }

            float lean = Vector3.Angle(lid, fwd);

            // Below 2 degrees the lid already lies flat. The cross product with forward would then
            // be near zero and give no usable hinge axis.
            if (lean < 2f)
            {
                Core.Log.Warning("[Hatch] the stock lid lies flat (" + lean.ToString("0.0") + " deg) - there is no open pose to swing to.");
                return false;
            }

            // The swing axis: the lid's normal x rv/Main forward.
            Vector3 axis = Vector3.Cross(lid, fwd).normalized;

            // Across the lid, perpendicular to both the swing axis and the lid's normal.
            Vector3 across = Vector3.Cross(axis, lid).normalized;

            // Across is made to point along +z, so the rear edge is always found by stepping back
            // along it.
            if (across.z < 0f)
            {
                across = -across;
            }

            // The lid's length axis: the non-thickness axis that lines up best with `across`.
            int len = -1;
            float lenForward = -1f;

            for (int axisIndex = 0; axisIndex < 3; axisIndex++)
            {
                if (axisIndex == thick)
                {
                    continue;
                }

                float forwardness = Mathf.Abs(Vector3.Dot(InMain(main, hatch, axisIndex), across));

                if (forwardness > lenForward)
                {
                    lenForward = forwardness;
                    len = axisIndex;
                }
            }

            float lengthM = size[len];
            // The three axis indices sum to 3, so the width axis is the one left over. For
            // example, with thick 1 and len 2, width is axis 0.
            float widthM = size[3 - thick - len];
            float thicknessM = size[thick];
            Vector3 centreM = main.InverseTransformPoint(hatch.TransformPoint(box.center));
            // The rear edge is half a length back along across and half a thickness down along the
            // normal from the collider centre. For a 0.8 m lid that is 0.4 m back.
            Vector3 rearM = centreM - across * (lengthM * 0.5f) - lid * (thicknessM * 0.5f);

            // The rotation in rv/Main that takes the propped lid down to shut: of the two
            // directions, the one that leaves the lid's normal up.
            Quaternion upR = Quaternion.AngleAxis(lean - 180f, axis);
            Quaternion dnR = Quaternion.AngleAxis(lean, axis);
            // Both candidates lay the lid's normal along the forward axis, up or down; whichever
            // leaves the rotated normal with the larger z is the one that swings the lid down
            // rather than over its hinge.
            Quaternion shutRot = (upR * lid).z > (dnR * lid).z ? upR : dnR;

            // The same rotation, expressed in the lid parent's frame.
            Transform parent = hatch.parent;
            Quaternion mainToParent = Quaternion.Inverse(parent.rotation) * main.rotation;
            // This conjugation re-expresses a rotation measured in rv/Main's frame in the parent's
            // frame, so it can be combined with localRotation and localPosition.
            Quaternion shutInParent = mainToParent * shutRot * Quaternion.Inverse(mainToParent);

            _pivot = parent.InverseTransformPoint(main.TransformPoint(rearM));
            _openPos = hatch.localPosition;
            _openRot = hatch.localRotation;
            _closedRot = shutInParent * _openRot;
            // The closed position rotates the open position about the hinge point. The same
            // rotation in the parent frame moves both the position and the orientation, so the lid
            // pivots on its rear edge.
            _closedPos = _pivot + shutInParent * (_openPos - _pivot);
            // The swing is the reverse of the shut rotation. Step slerps from identity (shut)
            // toward it (open) and applies it on top of the closed pose.
            _swing = Quaternion.Inverse(shutInParent);

            // The shut lid sits up and out by the seat offset.
            Vector3 shutAcross = shutRot * across;
            // In rv/Main, z is up. The seat moves the shut lid _seatUp upward and _seatOut outward
            // along the lid's horizontal length direction.
            Vector3 seatInMain = new Vector3(0f, 0f, _seatUp) + new Vector3(shutAcross.x, shutAcross.y, 0f).normalized * _seatOut;
            _seat = mainToParent * seatInMain;
            _closedPos += _seat;

            Vector3 shutCentre = rearM + shutRot * (centreM - rearM) + seatInMain;
            // The shut lid is axis-aligned in rv/Main's x/y. Its extent in each direction adds its
            // length and width projected onto that axis.
            _shutInMain = new Bounds(shutCentre, new Vector3(
                Mathf.Abs(shutAcross.x) * lengthM + Mathf.Abs(axis.x) * widthM,
                Mathf.Abs(shutAcross.y) * lengthM + Mathf.Abs(axis.y) * widthM,
                thicknessM));

            Core.Log.Msg("[Hatch] lid " + lengthM.ToString("0.00") + " x " + widthM.ToString("0.00") + " m, propped open " + lean.ToString("0") + " deg in the stock model; hinge in rv/Main at " + rearM.ToString("F2") + " along " + axis.ToString("F2") + ", shut lid centre " + shutCentre.ToString("F2") + ".");

            return true;
        }

        private static Vector3 InMain(Transform main, Transform hatch, int axis)
        {
            Vector3 dir = (axis == 0) ? Vector3.right : ((axis == 1) ? Vector3.up : Vector3.forward);

            return main.InverseTransformDirection(hatch.TransformDirection(dir)).normalized;
        }

        /// <summary>Borrow the lid's batched renderers: take over their mesh and shared
        /// materials and switch them off, to be redrawn at the animated pose.</summary>
        private static int TakeRenderers(Transform hatch)
        {
            int taken = 0;

            foreach (Renderer renderer in hatch.GetComponentsInChildren<Renderer>(true))
            {
                // Unbatched renderers already follow the transform, so they are counted but not
                // redrawn.
                if (!renderer.isPartOfStaticBatch)
                {
                    taken++; // its own renderer already follows the hatch transform
                    continue;
                }

                MeshRenderer mr = renderer.TryCast<MeshRenderer>();
                MeshFilter mf = renderer.GetComponent<MeshFilter>();
                Mesh mesh = (mf != null) ? mf.sharedMesh : null;

                if (mr == null || mesh == null)
                {
                    Core.Log.Warning("[Hatch] batched part '" + renderer.name + "' has no mesh - it stays drawn by the batch and does not swing.");
                    continue;
                }

                // While batched, the combined mesh caches each part in the batch root's space.
                Transform root = renderer.staticBatchRootTransform;
                Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
                Part part = new Part
                {
                    Renderer = renderer,
                    Transform = renderer.transform,
                    Mesh = mesh,
                    Materials = new Material[materials.Length],
                    FirstSubMesh = mr.subMeshStartIndex,
                    Layer = renderer.gameObject.layer,
                    Bake = renderer.transform.worldToLocalMatrix * ((root != null) ? root.localToWorldMatrix : Matrix4x4.identity)
                };

                for (int m = 0; m < materials.Length; m++)
                {
                    part.Materials[m] = materials[m];
                }

                // The batch would otherwise keep drawing the lid at its stock pose alongside the
                // redrawn copy.
                renderer.forceRenderingOff = true;
                _parts.Add(part);
            }

            return _parts.Count;
        }

        /// <summary>
        /// A press-to-use prompt just under the ceiling above the shut lid. It is parented to
        /// rv/Main so it appears and disappears with the model.
        /// </summary>
        private static InteractableObject MakePrompt(Transform main, Transform hatch)
        {
            try
            {
                // A prompt left over from an earlier setup on the same rv/Main is removed, so two
                // triggers never overlap.
                Transform old = main.Find(PromptName);

                if (old != null)
                {
                    Object.Destroy(old.gameObject);
                }

                float ceiling = CeilingUnderLid(main, hatch);
                GameObject holder = new GameObject(PromptName);
                holder.transform.SetParent(main, false);
                holder.layer = RvMobile.InteractionLayer();
                // The prompt sits PromptBelowCeiling below the ceiling found above the shut lid's
                // centre, where a player inside can reach it.
                holder.transform.localPosition = new Vector3(_shutInMain.center.x, _shutInMain.center.y, ceiling - PromptBelowCeiling);
                holder.transform.localRotation = Quaternion.identity;

                // A thin trigger as wide and long as the shut lid.
                BoxCollider trigger = holder.AddComponent<BoxCollider>();
                trigger.isTrigger = true;
                trigger.center = Vector3.zero;
                trigger.size = new Vector3(_shutInMain.size.x, _shutInMain.size.y, 0.06f);

                InteractableObject prompt = holder.AddComponent<InteractableObject>();
                prompt.SetMessage(L10n.T("Close hatch"));
                prompt.MaxInteractionRange = 3f;
                prompt.RequiresUniqueClick = true;
                prompt.onHovered.AddListener((UnityEngine.Events.UnityAction)(System.Action)OnHovered);
                prompt.onInteractStart.AddListener((UnityEngine.Events.UnityAction)(System.Action)OnUsed);

                return prompt;
            }
            catch (System.Exception ex)
            {
                Core.Log.Error("[Hatch] the hatch prompt failed - the hatch cannot be opened: " + ex);
                return null;
            }
        }

        /// <summary>The rv/Main height of the nearest surface above the shut lid. It is found
        /// by one ray cast upward through the lid, ignoring triggers and the lid itself. When
        /// nothing is hit, it falls back to a point just below the lid.</summary>
        private static float CeilingUnderLid(Transform main, Transform hatch)
        {
            // The ray starts 0.5 m below rv/Main's origin plane and casts 4 m along rv/Main's
            // forward (up) axis. Hits on the lid itself are skipped, so the nearest other surface
            // counts.
            Vector3 origin = main.TransformPoint(new Vector3(_shutInMain.center.x, _shutInMain.center.y, -0.5f));
            Vector3 up = main.TransformDirection(Vector3.forward);
            float nearest = float.MaxValue;
            float ceiling = float.NaN;

            foreach (RaycastHit hit in Physics.RaycastAll(origin, up, 4f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(hatch) || hit.distance >= nearest)
                {
                    continue;
                }

                nearest = hit.distance;
                ceiling = main.InverseTransformPoint(hit.point).z;
            }

            if (!float.IsNaN(ceiling))
            {
                return ceiling;
            }

            float fallback = _shutInMain.min.z - 0.1f;
            Core.Log.Warning("[Hatch] no ceiling found under the lid - the prompt goes to rv/Main z " + fallback.ToString("F2") + " and may not be reachable.");

            return fallback;
        }

        private static void OnHovered()
        {
            if (_prompt == null)
            {
                return;
            }

            _prompt.SetMessage(_open ? L10n.T("Close hatch") : L10n.T("Open hatch"));
            _prompt.SetInteractableState(InteractableObject.EInteractableState.Default);
        }

        /// <summary>Use the hatch: the host moves it and tells the others. A client moves its
        /// own copy and asks the host.</summary>
        private static void OnUsed()
        {
            try
            {
                bool open = !_open;

                // A client moves its copy at once, so the press responds without waiting, then
                // asks the host. The host's sync later confirms or overrides the state.
                if (NetworkBus.Online && !NetworkBus.IsServer)
                {
                    SetLocal(open, "the local player");
                    NetworkBus.SendToHost(RvOp.HatchRequest, open ? 1 : 0);
                    Core.Log.Msg("[Hatch] asked the host to " + (open ? "open" : "close") + " the hatch.");
                    return;
                }

                HostSet(open, "the local player");
            }
            catch (System.Exception ex)
            {
                Core.Log.Error("[Hatch] using the hatch failed: " + ex);
            }
        }

        /// <summary>Host: a client asked to move the hatch.</summary>
        internal static void HostOnRequest(int open)
        {
            // A request can arrive before the host has set up its own hatch, so it tries setup
            // first. If the RV is away, SetLocal only logs.
            if (_hatch == null)
            {
                Ensure(!RvMobile.Away);
            }

            HostSet(open != 0, "a client");
        }

        /// <summary>
        /// The RV started driving: close the hatch if it is open, and remember that it was.
        /// The host also tells the others; a client only closes its own copy.
        /// </summary>
        internal static void OnDriveStart()
        {
            // The state is recorded even when the hatch is already shut, so stopping only reopens
            // a hatch that driving closed.
            _openBeforeDrive = _open;

            if (!_open)
            {
                return;
            }

            if (NetworkBus.Online && !NetworkBus.IsServer)
            {
                SetLocal(false, "the RV started driving");
                return;
            }

            HostSet(false, "the RV started driving");
        }

        /// <summary>The driver left the seat: reopen the hatch that driving closed.</summary>
        internal static void OnDriveStop()
        {
            if (!_openBeforeDrive)
            {
                return;
            }

            // The flag is cleared first, so a second stop does not reopen a hatch the player has
            // since shut.
            _openBeforeDrive = false;

            if (NetworkBus.Online && !NetworkBus.IsServer)
            {
                SetLocal(true, "the driver left the seat");
                return;
            }

            HostSet(true, "the driver left the seat");
        }

        private static void HostSet(bool open, string who)
        {
            SetLocal(open, who);
            Broadcast();
        }

        private static void Broadcast()
        {
            if (!NetworkBus.Online || !NetworkBus.IsServer)
            {
                return;
            }

            NetworkBus.BroadcastToAll(RvOp.HatchSync, _open ? 1 : 0);
        }

        /// <summary>Host: re-send the state (a client's (re)join snapshots remote RVs).</summary>
        internal static void HostSnapshot()
        {
            Broadcast();
        }

        /// <summary>Client: the host delivered the state. The host ignores it, since its own
        /// copy already holds the state.</summary>
        internal static void ApplySync(int open)
        {
            // The host ignores its own broadcast, so a sync message never reopens or shuts the
            // host's copy out of turn.
            if (NetworkBus.IsServer)
            {
                return;
            }

            if (_hatch == null)
            {
                Ensure(!RvMobile.Away);
            }

            SetLocal(open != 0, "the host");
        }

        private static void SetLocal(bool open, string who)
        {
            if (_hatch == null)
            {
                Core.Log.Warning("[Hatch] " + who + ": " + (open ? "open" : "close") + " asked, but the hatch is not set up - nothing moves.");
                return;
            }

            // A repeated state is ignored, so duplicate requests or syncs do not restart the swing
            // or flood the log.
            if (open == _open)
            {
                return;
            }

            _open = open;
            Core.Log.Msg("[Hatch] " + (open ? "opening" : "closing") + " the roof hatch (" + who + ").");

            if (_loop == null)
            {
                _loop = MelonLoader.MelonCoroutines.Start(Loop());
            }
        }

        private static IEnumerator Loop()
        {
            int failures = 0;

            while (_hatch != null)
            {
                try
                {
                    Step();
                    Draw();
                    failures = 0;
                }
                catch (System.Exception ex)
                {
                    // Only the first failure in a run is logged, and the counter resets after a
                    // good frame. A broken frame does not flood the log every frame.
                    if (failures++ == 0)
                    {
                        Core.Log.Error("[Hatch] moving or drawing the hatch failed: " + ex);
                    }
                }

                yield return null;
            }

            _loop = null;
        }

        /// <summary>Ease the lid along its swing toward the wanted state.</summary>
        private static void Step()
        {
            float target = _open ? 1f : 0f;

            // Once at the target, the transform is left alone. The loop still keeps redrawing the
            // batched parts each frame.
            if (Mathf.Approximately(_t, target))
            {
                return;
            }

            _t = Mathf.MoveTowards(_t, target, Time.deltaTime / SwingSeconds);

            // Smoothstep eases the start and end of the swing. For example, _t 0.5 gives 0.5 and
            // _t 0.25 gives about 0.156.
            float eased = _t * _t * (3f - 2f * _t); // smoothstep
            Quaternion rotation = Quaternion.Slerp(Quaternion.identity, _swing, eased);
            _hatch.localRotation = rotation * _closedRot;
            // The seat offset is pulled out of the closed pose before rotating and added back
            // scaled by 1 - eased. At 0 the lid sits at the full seated position, and at 1 it is
            // back at the stock open pose with no offset.
            _hatch.localPosition = _pivot + rotation * (_closedPos - _seat - _pivot) + _seat * (1f - eased);
        }

        private static void Draw()
        {
            // Redrawing stops while the model is blinked or inactive, so the lid does not float
            // where the van is hidden.
            if (Hidden || _parts.Count == 0 || !_hatch.gameObject.activeInHierarchy)
            {
                return;
            }

            foreach (Part part in _parts)
            {
                if (part.Transform == null)
                {
                    continue;
                }

                // The mesh is the batched combined mesh, cached in the batch root's space. Bake
                // maps it from root space into the part's space, so multiplying by the part's
                // current localToWorld draws it at the swung pose.
                Matrix4x4 root = part.Transform.localToWorldMatrix * part.Bake;

                for (int m = 0; m < part.Materials.Length; m++)
                {
                    // The combined mesh holds every batched part. This part's submeshes start at
                    // FirstSubMesh, one per material, and any index past subMeshCount is skipped.
                    int sub = part.FirstSubMesh + m;

                    if (part.Materials[m] != null && sub < part.Mesh.subMeshCount)
                    {
                        Graphics.DrawMesh(part.Mesh, root, part.Materials[m], part.Layer, null, sub);
                    }
                }
            }
        }

        private sealed class Part
        {
            public Renderer Renderer;
            public Transform Transform;
            public Mesh Mesh;
            public Material[] Materials;
            public int FirstSubMesh;
            public int Layer;
            public Matrix4x4 Bake;
        }
    }
}
