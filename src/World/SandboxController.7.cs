using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace TorreTor.World
{
    public sealed partial class SandboxController : MonoBehaviour
    {
        private void TickDriving(Keyboard keyboard)
        {
            // A vehicle that was destroyed or deactivated mid-drive drops the player out of
            // driving and clears the stored speed so the next vehicle starts from rest.
            if (drivingVehicle == null || !drivingVehicle.gameObject.activeSelf)
            {
                drivingVehicle = null;
                drivingSpeed = 0f;
                return;
            }

            if (keyboard.fKey.wasPressedThisFrame)
            {
                ExitVehicle();
                return;
            }

            var throttle = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f)
                           - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
            if (Mathf.Abs(throttle) > 0.01f)
            {
                // Pushing against the current motion counts as braking and uses the higher 16
                // rate. A near-zero speed counts as the same direction, so starting off from rest
                // uses the gentler 10 rate.
                var sameDirection = Mathf.Sign(throttle) == Mathf.Sign(drivingSpeed) || Mathf.Abs(drivingSpeed) < 0.01f;
                // The target speed is 9 times the throttle, so full throttle caps forward and
                // reverse speed at 9 units per second.
                drivingSpeed = Mathf.MoveTowards(drivingSpeed, 9f * throttle,
                    (sameDirection ? 10f : 16f) * Time.deltaTime);
            }
            else
            {
                // With no throttle the vehicle coasts down at 6 units per second squared. From
                // full speed, 9 / 6 gives 1.5 seconds to stop.
                drivingSpeed = Mathf.MoveTowards(drivingSpeed, 0f, 6f * Time.deltaTime);
            }

            var steerInput = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f)
                             - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
            drivingSteerSmoothed = Mathf.MoveTowards(drivingSteerSmoothed, steerInput, 6f * Time.deltaTime);
            var speed01 = Mathf.Clamp01(Mathf.Abs(drivingSpeed) / 9f);
            // Steering grows with speed, with a small minimum while actively turning.
            var steerStrength = Mathf.Max(speed01, Mathf.Abs(drivingSteerSmoothed) > 0.01f ? 0.25f : 0f);
            if (steerStrength > 0.02f)
            {
                // When moving backward, steering is mirrored so the turn follows the direction of
                // travel. Near rest, the vehicle is treated as going forward.
                var travelDirection = Mathf.Abs(drivingSpeed) < 0.05f ? 1f : Mathf.Sign(drivingSpeed);
                drivingVehicle.transform.Rotate(Vector3.up, drivingSteerSmoothed * 75f * steerStrength * travelDirection * Time.deltaTime);
            }

            drivingVehicle.transform.position += DrivingForward(drivingVehicle.transform) * drivingSpeed * Time.deltaTime;
            // Gravity and the ground keep the vehicle planted; space is a small hop.
            var downRay = Physics.RaycastAll(drivingVehicle.transform.position + Vector3.up * 4f, Vector3.down, 100f)
                .OrderBy(hit => hit.distance);
            var groundFound = false;
            var groundY = 0f;
            foreach (var hit in downRay)
            {
                // The ray starts 4 units above the vehicle, so hits on the vehicle's own colliders
                // or its children have to be skipped. Otherwise it would stand on itself.
                if (hit.collider == null || hit.collider.transform == drivingVehicle.transform || hit.collider.transform.IsChildOf(drivingVehicle.transform))
                {
                    continue;
                }

                groundFound = true;
                groundY = hit.point.y;
                break;
            }

            if (groundFound)
            {
                var targetY = groundY + drivingGroundClearance;
                // The vehicle only snaps to the ground while it is falling or resting. This lets a
                // hop rise freely instead of being pulled back down on the frame it leaves the
                // ground.
                if (drivingVehicle.transform.position.y <= targetY + WaterPenDrawHeight && drivingVerticalVelocity <= 0f)
                {
                    drivingVehicle.transform.position = new Vector3(drivingVehicle.transform.position.x, targetY, drivingVehicle.transform.position.z);
                    // Space only starts a hop while grounded. Every other grounded frame resets
                    // the vertical velocity to zero.
                    drivingVerticalVelocity = keyboard.spaceKey.wasPressedThisFrame ? 7.5f : 0f;
                }
            }

            // Gravity is applied even right after the snap, so a grounded vehicle settles by one
            // frame's fall and snaps back on the next frame.
            drivingVerticalVelocity += Physics.gravity.y * Time.deltaTime;
            drivingVehicle.transform.position += Vector3.up * drivingVerticalVelocity * Time.deltaTime;
            if (drivingAudioSource != null)
            {
                drivingAudioSource.pitch = Mathf.Lerp(0.85f, 1.35f, speed01);
                drivingAudioSource.volume = Mathf.Lerp(0.3f, 0.6f, speed01);
            }

            // Hold the right mouse button to swing the view freely; otherwise the
            // camera eases back behind the direction of travel.
            var mouse = Mouse.current;
            if (mouse == null || !mouse.rightButton.isPressed)
            {
                var forward = DrivingForward(drivingVehicle.transform);
                var flat = new Vector3(forward.x, 0f, forward.z);
                if (flat.sqrMagnitude > 0.0001f)
                {
                    var travelYaw = Quaternion.LookRotation(flat.normalized).eulerAngles.y;
                    // The camera can turn at most 180 degrees per second toward the heading, so a
                    // sharp turn eases the view around instead of snapping it.
                    yaw = Mathf.MoveTowardsAngle(yaw, travelYaw, 180f * Time.deltaTime);
                }
            }

            var focus = drivingVehicle.transform.position + Vector3.up * 1.2f;
            // The focus point is damped separately from the vehicle, so hops and snaps to the
            // ground do not jolt the camera.
            cameraFocus = Vector3.SmoothDamp(cameraFocus, focus, ref drivingCameraVelocity, 0.12f);
            UpdateCamera();
        }

        /// <summary>Get into a car: the player is hidden while TickDriving moves the car.</summary>
        private void EnterVehicle(BuildPiece vehicle)
        {
            drivingVehicle = vehicle;
            drivingSpeed = 0f;
            drivingVerticalVelocity = 0f;
            // The pivot's height above the car's lowest point, so TickDriving's ground snap keeps
            // the wheels on the ground instead of sinking the pivot into it.
            var carRenderer = vehicle.GetComponentInChildren<Renderer>();
            drivingGroundClearance = carRenderer != null ? vehicle.transform.position.y - carRenderer.bounds.min.y : 0f;
            // One looping engine sound per car, reused on its next drive; TickDriving sets its
            // pitch and volume from the speed.
            drivingAudioSource = vehicle.GetComponent<AudioSource>();
            if (drivingAudioSource == null) drivingAudioSource = vehicle.gameObject.AddComponent<AudioSource>();
            drivingAudioSource.clip = DrivingCarClip();
            drivingAudioSource.loop = true;
            drivingAudioSource.Play();
            // Hidden, the player is out of the way of the car's ground ray; ExitVehicle and
            // RespawnPlayer show it again.
            previewPlayer.SetActive(false);
            Status = "Driving! W / S for gas and reverse, A / D to steer, Space to hop, F to get out.";
        }

        /// <summary>
        /// Get out of the car: the engine stops and the player reappears on the ground at the
        /// car's left. Also reached when the car leaves the world mid-drive (HandlePieceExit).
        /// </summary>
        private void ExitVehicle()
        {
            var car = drivingVehicle;
            drivingVehicle = null;
            drivingSpeed = 0f;
            if (drivingAudioSource != null) { drivingAudioSource.Stop(); drivingAudioSource = null; }
            if (previewPlayer == null) return;
            if (car != null)
            {
                var carRenderer = car.GetComponentInChildren<Renderer>();
                var extents = carRenderer != null ? carRenderer.bounds.extents : Vector3.one;
                var left = -car.transform.right;
                // The car's half-width on that side, the player's radius and a small gap, so the
                // player does not start inside the car's collider.
                var reach = Mathf.Abs(left.x) * extents.x + Mathf.Abs(left.z) * extents.z + previewPlayer.GetComponent<CharacterController>().radius + 0.2f;
                previewPlayer.transform.position = car.transform.position + left * reach - Vector3.up * drivingGroundClearance;
            }
            previewPlayer.SetActive(true);
            previewVerticalVelocity = 0f;
            Status = "Out of the car. WASD to walk, F near the car to drive again.";
        }

        /// <summary>
        /// The car's direction of travel: its own forward. The roadster's nose is its +Z, which is
        /// why the Racecar template turns it 90 degrees to face along the start line.
        /// </summary>
        private static Vector3 DrivingForward(Transform vehicle) => vehicle.forward;

        /// <summary>Climb onto a pogo ball: springy hops while you steer and drop freely after.</summary>
        private void MountPogoBall(BuildPiece ball)
        {
            ridingPogoBall = ball;
            pogoBoostQueued = false;
            pogoBallRideScale = ball.transform.localScale;
            // The ball's colliders are turned off while riding so the player's controller does not
            // collide with the ball carried beneath it. DismountPogoBall turns them back on.
            foreach (var part in ball.GetComponentsInChildren<Collider>())
            {
                part.enabled = false;
            }

            pogoBallGroundY = ball.transform.position.y;
            var ballRenderer = ball.GetComponentInChildren<Renderer>();
            if (ballRenderer != null)
            {
                // The ride height is the ball's top above its pivot, with a minimum of 0.25 so a
                // flat or tiny renderer still leaves a gap under the player.
                pogoBallRideHeight = Mathf.Max(0.25f, ballRenderer.bounds.max.y - ball.transform.position.y);
            }

            previewPlayer.transform.position = new Vector3(ball.transform.position.x, pogoBallGroundY + pogoBallRideHeight, ball.transform.position.z);
            previewVerticalVelocity = PogoIdleBounceVelocity;
            Status = "Let's jump on the pogo ball! Space to hop, F to hop off.";
        }

        private void DismountPogoBall()
        {
            if (ridingPogoBall != null)
            {
                // Puts back the scale captured when mounting, so any squash applied during the
                // ride does not stay on the ball.
                ridingPogoBall.transform.localScale = pogoBallRideScale;
                foreach (var part in ridingPogoBall.GetComponentsInChildren<Collider>())
                {
                    part.enabled = true;
                }
            }

            ridingPogoBall = null;
            pogoBoostQueued = false;
            Status = "Hopped off the pogo ball. WASD to walk, Space to jump.";
        }

        /// <summary>Carry the ball under the kid and spin it toward travel direction.</summary>
        private void UpdatePogoBallRide(Vector3 movement)
        {
            ridingPogoBall.transform.position = new Vector3(previewPlayer.transform.position.x,
                previewPlayer.transform.position.y - pogoBallRideHeight,
                previewPlayer.transform.position.z);
            if (movement.sqrMagnitude > 0.01f)
            {
                // This is a per-frame slerp toward the movement direction, so the ball turns
                // gradually. A higher frame rate gives a smaller step each frame.
                ridingPogoBall.transform.forward = Vector3.Slerp(ridingPogoBall.transform.forward, movement, Time.deltaTime * 10f);
            }

            ridingPogoBall.transform.localScale = pogoBallRideScale;
        }

        private void DragSelected(Vector2 mouseDelta, bool snap)
        {
            if (mouseDelta.sqrMagnitude < 0.01f)
            {
                return;
            }

            var targets = ActiveTransformSelection();
            if (targets.Count == 0)
            {
                return;
            }

            // Every transform pivots around the primary selection, not around the center of the
            // group.
            var pivot = Selected.transform.position;
            if (Tool == TransformTool.Move)
            {
                var right = worldCamera.transform.right;
                right.y = 0f;
                right.Normalize();
                // This gives a horizontal forward relative to the camera, so dragging up moves
                // pieces away from the camera on the ground plane, whatever the camera's pitch.
                var forward = Vector3.Cross(right, Vector3.up).normalized;
                // The drag step grows with the camera distance. At a distance of 20, a 10-pixel
                // drag moves the piece 0.3 units.
                var target = Selected.transform.position + (right * mouseDelta.x + forward * mouseDelta.y) * (distance * 0.0015f);
                if (snap)
                {
                    // Snapping rounds to a half-unit grid. For example, 1.26 becomes 1.5 and 1.24
                    // becomes 1.0.
                    target = new Vector3(Mathf.Round(target.x * 2f) / 2f, Mathf.Round(target.y * 2f) / 2f, Mathf.Round(target.z * 2f) / 2f);
                }

                // Group members keep their relative spacing.
                var groupDelta = target - pivot;
                foreach (var piece in targets)
                {
                    piece.transform.position += groupDelta;
                }
            }
            else if (Tool == TransformTool.Rotate)
            {
                var angle = mouseDelta.x * 0.6f;
                if (snap)
                {
                    angle = Mathf.Round(angle / 5f) * 5f;
                }

                foreach (var piece in targets)
                {
                    piece.transform.RotateAround(pivot, Vector3.up, angle);
                }
            }
            else
            {
                var sizeDelta = (mouseDelta.x + mouseDelta.y) * 0.008f;
                // The factor is kept at 0.1 or above, so a large drag can never flip or collapse
                // the selection. The 0.25 floor on scale below still applies to each piece.
                var factor = Mathf.Max(0.1f, 1f + sizeDelta);
                foreach (var piece in targets)
                {
                    // Member offsets from the pivot are scaled together with the pieces, so the
                    // group grows or shrinks as a whole.
                    piece.transform.position = pivot + (piece.transform.position - pivot) * factor;
                    piece.transform.localScale = Vector3.Max(Vector3.one * 0.25f, piece.transform.localScale * factor);
                }
            }
        }

        /// <summary>
        /// Keeps the transform gizmo on the selection for the current Tool: arrows (Move), rings
        /// (Rotate) or cube-tipped axes with a centre cube (Scale), rebuilt when the tool changes.
        /// It sits on the pivot DragSelected turns about, or in Edit Poly on the selected
        /// elements, and is hidden with no selection, in Edit Poly with no element, and in a
        /// playtest; the next editor frame shows it again.
        /// </summary>
        private void UpdateTransformGizmo()
        {
            if (Selected == null || IsPlaytesting || (EditPolyEnabled && SelectedMeshElement < 0))
            {
                if (transformGizmo != null) transformGizmo.SetActive(false);
                return;
            }
            if (transformGizmo == null || renderedGizmoTool != Tool) BuildTransformGizmo();
            transformGizmo.SetActive(true);
            var pivot = Selected.transform.position;
            var mesh = EditPolyEnabled ? Selected.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh != null)
            {
                var vertices = mesh.vertices;
                var chosen = SelectedVertexIndices(mesh).ToArray();
                if (chosen.Length > 0) pivot = Selected.transform.TransformPoint(chosen.Aggregate(Vector3.zero, (sum, i) => sum + vertices[i]) / chosen.Length);
            }
            // Scale handles follow the piece's own axes, because localScale stretches along them;
            // Move and Rotate work on the world axes, as the arrow keys do.
            transformGizmo.transform.SetPositionAndRotation(pivot, Tool == TransformTool.Scale && !EditPolyEnabled ? Selected.transform.rotation : Quaternion.identity);
            // The size stays put during a drag, because the scale drag is measured against it.
            if (gizmoAxisDragging) return;
            // An eighth of the camera distance keeps the handles one size on screen. Outside Edit
            // Poly they also reach past the selection, so their ends stick out to be clicked.
            var bounds = ActiveSelectionBounds();
            var reach = EditPolyEnabled ? 0f : Vector3.Distance(pivot, bounds.center) + bounds.extents.magnitude;
            transformGizmo.transform.localScale = Vector3.one * Mathf.Max(Vector3.Distance(worldCamera.transform.position, pivot) * 0.12f, reach * 1.15f);
        }

        private void BuildTransformGizmo()
        {
            if (transformGizmo != null) Destroy(transformGizmo);
            transformGizmo = new GameObject("Transform Gizmo");
            renderedGizmoTool = Tool;
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            Color[] colors = { new Color(1f, 0.3f, 0.3f), new Color(0.35f, 1f, 0.35f), new Color(0.3f, 0.55f, 1f), new Color(1f, 0.9f, 0.4f) };
            var ring = Tool == TransformTool.Rotate ? GizmoRingMesh() : null;
            var arrowhead = Tool == TransformTool.Move ? CreateArrowheadMesh() : null;
            for (var i = 0; i < (Tool == TransformTool.Scale ? 4 : 3); i++)
            {
                var handle = new GameObject("Gizmo Handle " + "XYZ*"[i]).AddComponent<GizmoAxisHandle>();
                handle.transform.SetParent(transformGizmo.transform, false);
                var material = new Material(shader) { color = colors[i] };
                if (i == 3)
                {
                    handle.Uniform = true;
                    AddGizmoPart(handle.transform, PrimitiveType.Cube, null, material, Vector3.zero, Vector3.one * 0.22f);
                    continue;
                }
                handle.Axis = axes[i];
                // Parts are laid along +Y and the handle is turned onto its axis; a ring round +Y
                // then lies across that axis, as a rotation ring should.
                handle.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axes[i]);
                if (ring != null)
                {
                    AddGizmoPart(handle.transform, PrimitiveType.Cylinder, ring, material, Vector3.zero, Vector3.one);
                    continue;
                }
                // A Unity cylinder is 2 units tall, so a Y scale of .5 makes the shaft run 0 to 1.
                AddGizmoPart(handle.transform, PrimitiveType.Cylinder, null, material, Vector3.up * 0.5f, new Vector3(0.05f, 0.5f, 0.05f));
                if (arrowhead != null) AddGizmoPart(handle.transform, PrimitiveType.Cylinder, arrowhead, material, Vector3.up * 1f, new Vector3(0.16f, 0.3f, 0.16f));
                else AddGizmoPart(handle.transform, PrimitiveType.Cube, null, material, Vector3.up * 1.05f, Vector3.one * 0.16f);
            }
        }

        private static void AddGizmoPart(Transform handle, PrimitiveType type, Mesh mesh, Material material, Vector3 position, Vector3 scale)
        {
            var part = GameObject.CreatePrimitive(type);
            part.transform.SetParent(handle, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            var renderer = part.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            if (mesh == null) return;
            // A custom shape replaces the primitive's mesh and its collider too, so the click ray
            // meets what is drawn. The old collider goes at once, not at the end of the frame.
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            DestroyImmediate(part.GetComponent<Collider>());
            part.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// A thin torus of radius 1 round +Y, 48 steps round the ring and 6 round the tube, wound
        /// so Cross(b - a, c - a) points out of the tube.
        /// </summary>
        private static Mesh GizmoRingMesh()
        {
            const int around = 48, tube = 6;
            var vertices = new Vector3[around * tube];
            var triangles = new int[around * tube * 6];
            for (var i = 0; i < around; i++)
            {
                for (var j = 0; j < tube; j++)
                {
                    float a = i * Mathf.PI * 2f / around, b = j * Mathf.PI * 2f / tube, radius = 1f + 0.04f * Mathf.Cos(b);
                    vertices[i * tube + j] = new Vector3(Mathf.Cos(a) * radius, 0.04f * Mathf.Sin(b), Mathf.Sin(a) * radius);
                    int here = i * tube, next = (i + 1) % around * tube, nextJ = (j + 1) % tube, k = (here + j) * 6;
                    triangles[k] = here + j; triangles[k + 1] = here + nextJ; triangles[k + 2] = next + j;
                    triangles[k + 3] = here + nextJ; triangles[k + 4] = next + nextJ; triangles[k + 5] = next + j;
                }
            }
            var mesh = new Mesh { name = "Gizmo Ring", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Starts a drag when the nearest thing under the point is a gizmo handle; a piece in front
        /// wins, so a handle end buried in the selection cannot steal a click meant for it. The
        /// drag runs in a plane through the pivot: the ring's own plane for Rotate, otherwise the
        /// plane that holds the axis and faces the camera most. The start poses (or, in Edit Poly,
        /// the mesh's vertices) are kept so each frame re-applies the whole drag from them, and the
        /// drag's one undo step is taken here.
        /// </summary>
        private bool TryBeginGizmoAxisDrag(Vector2 screenPoint)
        {
            if (transformGizmo == null || !transformGizmo.activeSelf || Selected == null) return false;
            var ray = worldCamera.ScreenPointToRay(screenPoint);
            if (!Physics.Raycast(ray, out var hit, 2000f)) return false;
            var handle = hit.collider.GetComponentInParent<GizmoAxisHandle>();
            if (handle == null) return false;
            Vector3 pivot = transformGizmo.transform.position, view = worldCamera.transform.forward;
            gizmoDragUniform = handle.Uniform;
            gizmoDragAxis = transformGizmo.transform.rotation * handle.Axis;
            var normal = Tool == TransformTool.Rotate ? gizmoDragAxis : Vector3.Cross(gizmoDragAxis, Vector3.Cross(view, gizmoDragAxis));
            // The centre cube (no axis), or an axis seen end-on, drags in the plane facing the camera.
            if (normal.sqrMagnitude < 1e-4f) normal = view;
            gizmoDragPlane = new Plane(normal, pivot);
            if (!gizmoDragPlane.Raycast(ray, out var enter)) return false;
            gizmoDragStartPoint = ray.GetPoint(enter);
            gizmoDragStartPosition = pivot;
            RecordUndo();
            gizmoDragGroupPositions.Clear(); gizmoDragGroupRotations.Clear(); gizmoDragGroupScales.Clear();
            foreach (var piece in ActiveTransformSelection())
            {
                gizmoDragGroupPositions[piece] = piece.transform.position;
                gizmoDragGroupRotations[piece] = piece.transform.rotation;
                gizmoDragGroupScales[piece] = piece.transform.localScale;
            }
            var mesh = EditPolyEnabled ? Selected.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh != null)
            {
                gizmoDragMeshVertices = mesh.vertices;
                // Seam copies of the chosen vertices move with them, so the surface does not tear.
                gizmoDragMeshIndices = ConnectedSelectedVertexIndices(mesh);
                gizmoDragMeshPivotLocal = Selected.transform.InverseTransformPoint(pivot);
            }
            gizmoAxisDragging = true;
            return true;
        }

        /// <summary>
        /// Re-applies the running drag from its start: Move slides along the axis (Ctrl: half-unit
        /// steps, DragSelected's grid), Rotate turns by the angle swept round the ring (Ctrl: 15°,
        /// the arrow keys' step), Scale stretches by how far the handle is pulled against the
        /// gizmo's length, along its axis or, from the centre cube, evenly (Ctrl: quarter steps).
        /// In Edit Poly the same change moves the selected vertices in the mesh's own space.
        /// </summary>
        private void UpdateGizmoAxisDrag(Vector2 screenPoint, bool snap)
        {
            var ray = worldCamera.ScreenPointToRay(screenPoint);
            if (transformGizmo == null || !gizmoDragPlane.Raycast(ray, out var enter)) return;
            Vector3 point = ray.GetPoint(enter), pivot = gizmoDragStartPosition, dragged = point - gizmoDragStartPoint;
            var along = Vector3.Dot(dragged, gizmoDragAxis);
            var move = snap ? Mathf.Round(along * 2f) / 2f : along;
            var angle = Vector3.SignedAngle(gizmoDragStartPoint - pivot, point - pivot, gizmoDragAxis);
            if (snap) angle = Mathf.Round(angle / 15f) * 15f;
            // Dragging right or up grows the centre cube's even scale.
            var factor = Mathf.Max(0.05f, 1f + (gizmoDragUniform ? Vector3.Dot(dragged, worldCamera.transform.right + worldCamera.transform.up) : along) / transformGizmo.transform.localScale.x);
            if (snap) factor = Mathf.Max(0.25f, Mathf.Round(factor * 4f) / 4f);
            // One change of a point about a pivot and axis, for pieces (world space) and vertices
            // (the mesh's local space) alike.
            Vector3 Change(Vector3 p, Vector3 about, Vector3 axis, Vector3 offset) => Tool == TransformTool.Move ? p + offset
                : Tool == TransformTool.Rotate ? about + Quaternion.AngleAxis(angle, axis) * (p - about)
                : about + (gizmoDragUniform ? (p - about) * factor : p - about + axis * (Vector3.Dot(p - about, axis) * (factor - 1f)));
            if (EditPolyEnabled)
            {
                var mesh = Selected != null ? Selected.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null || gizmoDragMeshVertices == null || mesh.vertexCount != gizmoDragMeshVertices.Length) return;
                var local = Selected.transform;
                var vertices = (Vector3[])gizmoDragMeshVertices.Clone();
                foreach (var i in gizmoDragMeshIndices) vertices[i] = Change(vertices[i], gizmoDragMeshPivotLocal, local.InverseTransformDirection(gizmoDragAxis), local.InverseTransformVector(gizmoDragAxis * move));
                mesh.vertices = vertices;
                mesh.RecalculateBounds();
                return;
            }
            foreach (var start in gizmoDragGroupPositions)
            {
                var piece = start.Key;
                if (piece == null) continue;
                piece.transform.position = Change(start.Value, pivot, gizmoDragAxis, gizmoDragAxis * move);
                if (Tool == TransformTool.Rotate) piece.transform.rotation = Quaternion.AngleAxis(angle, gizmoDragAxis) * gizmoDragGroupRotations[piece];
                else if (Tool == TransformTool.Scale)
                {
                    // Each piece stretches along its own axes, by how much of the drag axis each
                    // one carries, so a group member turned differently still stretches the right way.
                    var share = Quaternion.Inverse(gizmoDragGroupRotations[piece]) * gizmoDragAxis;
                    piece.transform.localScale = gizmoDragUniform ? gizmoDragGroupScales[piece] * factor
                        : Vector3.Scale(gizmoDragGroupScales[piece], Vector3.one + new Vector3(Mathf.Abs(share.x), Mathf.Abs(share.y), Mathf.Abs(share.z)) * (factor - 1f));
                }
            }
        }

        private void RestoreCollectibles()
        {
            foreach (var piece in Pieces.Where(p => p != null))
            {
                piece.ResetRuntimeState();
            }

            collected.Clear();
        }

        private void CaptureMovingPlatforms()
        {
            movingPlatformOrigins.Clear();
            movingPlatformLastPositions.Clear();
            // Only pieces with the patrol rule are captured. Their start positions are the centers
            // they oscillate around and are put back when the playtest ends.
            foreach (var piece in Pieces.Where(piece => piece != null && piece.Definition?.ruleIds?.Contains("interaction.patrol") == true))
            {
                movingPlatformOrigins[piece.Id] = piece.transform.position;
                movingPlatformLastPositions[piece.Id] = piece.transform.position;
            }
        }

        private void UpdateMovingPlatforms(CharacterController controller)
        {
            foreach (var piece in Pieces.Where(piece => piece != null && piece.Definition?.ruleIds?.Contains("interaction.patrol") == true))
            {
                // A patrol piece added after capture has no origin, so it stays still rather than
                // oscillating around an unknown point.
                if (!movingPlatformOrigins.TryGetValue(piece.Id, out var origin))
                {
                    continue;
                }

                var previous = movingPlatformLastPositions.TryGetValue(piece.Id, out var last) ? last : piece.transform.position;
                // Derives a fixed phase per platform from its id so platforms sharing a path do
                // not move in lockstep. The modulo result can be negative, hence the Abs; for
                // example a hash of -1234567 gives 567, so the phase is 0.567 of a full turn,
                // about 3.56 radians.
                var phase = Mathf.Abs(piece.Id.GetHashCode() % 1000) * 0.001f * Mathf.PI * 2f;
                var next = origin + Vector3.right * Mathf.Sin(Time.time * 1.15f + phase) * 3f;
                // The carry offset is measured against the position stored last frame, not against
                // the current transform, so the player moves exactly as far as the platform did
                // this frame.
                var carried = next - previous;
                piece.transform.position = next;
                movingPlatformLastPositions[piece.Id] = next;

                // Carry only the player, and only while they are standing on this platform.
                var bounds = piece.GetComponent<Renderer>().bounds;
                var playerGroundY = previewPlayer.transform.position.y;
                // The player counts as on the platform when their feet are within 0.35 of its top
                // and within 0.35 of its horizontal footprint.
                var onPlatform = Mathf.Abs(playerGroundY - bounds.max.y) < 0.35f;
                var insideFootprint = Mathf.Abs(previewPlayer.transform.position.x - bounds.center.x) <= bounds.extents.x + 0.35f
                                      && Mathf.Abs(previewPlayer.transform.position.z - bounds.center.z) <= bounds.extents.z + 0.35f;
                if (onPlatform && insideFootprint)
                {
                    controller.Move(carried);
                }
            }
        }

        private void RestoreMovingPlatforms()
        {
            foreach (var piece in Pieces.Where(piece => piece != null && piece.Definition?.ruleIds?.Contains("interaction.patrol") == true))
            {
                if (movingPlatformOrigins.TryGetValue(piece.Id, out var origin))
                {
                    piece.transform.position = origin;
                }
            }

            movingPlatformOrigins.Clear();
            movingPlatformLastPositions.Clear();
        }

        private void CaptureCratePhysics()
        {
            cratePlaytestOrigins.Clear();
            foreach (var piece in Pieces.Where(piece => piece != null && piece.ModelSourcePath == CrateResourcePath))
            {
                var body = piece.GetComponent<Rigidbody>();
                if (body == null)
                {
                    continue;
                }

                // Records the editor pose so that RestoreCratePhysics can undo whatever the
                // simulation did during the playtest.
                cratePlaytestOrigins[piece.Id] = (piece.transform.position, piece.transform.rotation);
                body.isKinematic = false;
            }
        }

        private void RestoreCratePhysics()
        {
            foreach (var piece in Pieces.Where(piece => piece != null && piece.ModelSourcePath == CrateResourcePath))
            {
                var body = piece.GetComponent<Rigidbody>();
                if (body == null)
                {
                    continue;
                }

                // Velocities are cleared before the body is made kinematic, so no leftover motion
                // carries into the next playtest.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                if (cratePlaytestOrigins.TryGetValue(piece.Id, out var origin))
                {
                    piece.transform.position = origin.Item1;
                    piece.transform.rotation = origin.Item2;
                }
            }

            cratePlaytestOrigins.Clear();
        }

        private void HandleSelectedInput(Keyboard keyboard)
        {
            if (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame)
            {
                DeleteSelected();
                return;
            }

            // Nudges are 0.5 units per key press, or 2 with left shift held.
            var distance = keyboard.leftShiftKey.isPressed ? 2f : 0.5f;
            var delta = Vector3.zero;
            if (keyboard.leftArrowKey.wasPressedThisFrame) delta.x -= distance;
            if (keyboard.rightArrowKey.wasPressedThisFrame) delta.x += distance;
            if (keyboard.downArrowKey.wasPressedThisFrame) delta.z -= distance;
            if (keyboard.upArrowKey.wasPressedThisFrame) delta.z += distance;
            if (keyboard.pageUpKey.wasPressedThisFrame) delta.y += distance;
            if (keyboard.pageDownKey.wasPressedThisFrame) delta.y -= distance;
            if (delta == Vector3.zero)
            {
                return;
            }

            RecordUndo();
            var targets = ActiveTransformSelection();
            var pivot = Selected.transform.position;
            if (Tool == TransformTool.Move)
            {
                // Group members keep their relative spacing.
                foreach (var piece in targets)
                {
                    piece.transform.position += delta;
                }
            }
            else if (Tool == TransformTool.Rotate)
            {
                // The arrow keys swing the whole selection around its shared center.
                var rotation = Quaternion.Euler(delta * 15f);
                foreach (var piece in targets)
                {
                    piece.transform.position = pivot + rotation * (piece.transform.position - pivot);
                    piece.transform.rotation = rotation * piece.transform.rotation;
                }
            }
            else
            {
                foreach (var piece in targets)
                {
                    // Scale nudges add to the scale rather than multiply it, with a floor of 0.25
                    // on each axis.
                    piece.transform.localScale = Vector3.Max(Vector3.one * 0.25f, piece.transform.localScale + delta);
                }
            }
        }

        public BuildPiece Add(BuildShape shape, Vector3? at = null, BuildPieceData data = null, bool select = true)
        {
            // The undo snapshot is taken before any early return, so a failed custom-model add
            // still records an undo step.
            RecordUndo();
            if (shape == BuildShape.CustomModel)
            {
                if (data == null)
                {
                    Status = "Use Import Model to add an OBJ.";
                    return null;
                }

                if (data.modelSourcePath != null && data.modelSourcePath.StartsWith(Text3DMarker))
                {
                    return Create3DTextPiece(data.modelSourcePath, data, select);
                }

                // Saves that use the legacy T-rex path are rewritten to the current path before
                // loading.
                if (data.modelSourcePath == LegacyTrexResourcePath)
                {
                    data.modelSourcePath = TrexResourcePath;
                    return CreateStaticModelPiece(data, select);
                }

                if (data.modelSourcePath != null && data.modelSourcePath.StartsWith(ResourceModelPrefix))
                {
                    var resourcePath = data.modelSourcePath.Substring(ResourceModelPrefix.Length, data.modelSourcePath.Length - ResourceModelPrefix.Length);
                    var resourceMesh = LoadResourceMesh(resourcePath, out var resourceStatus);
                    if (resourceMesh == null)
                    {
                        Status = resourceStatus;
                        return null;
                    }

                    return CreateImportedPiece(resourceMesh, data.modelSourcePath, data, BuildResourceModelMaterial(resourcePath, resourceMesh.name + " Material", resourceMesh, data.modelSourcePath == PalmTreeResourcePath), select);
                }

                if (data.modelSourcePath != null && data.modelSourcePath.StartsWith(EffectResourcePrefix))
                {
                    return CreateEffectPropPiece(data, select);
                }

                if (data.modelSourcePath != null && data.modelSourcePath.StartsWith(AnimalResourcePrefix))
                {
                    return CreateAnimalPiece(data, select);
                }

                if (data.modelSourcePath != null && data.modelSourcePath.StartsWith(FullPrefabResourcePrefix))
                {
                    return CreateStaticModelPiece(data, select);
                }

                if (data.modelSourcePath == ProceduralGrassMarker)
                {
                    var blades = GenerateGrassBladeInfos(220, 2.1f);
                    var grassMesh = BuildGrassMeshFromBlades(blades);
                    var grassPiece = CreateImportedPiece(grassMesh, data.modelSourcePath, data, BuildGrassMaterial(), select);
                    if (grassPiece != null)
                    {
                        grassBladeCache[grassPiece] = blades;
                    }
                    return grassPiece;
                }

                if (data.modelSourcePath == IslandMeshMarker)
                {
                    return CreateImportedPiece(BuildIslandPlaceholderMesh(), data.modelSourcePath, data, BuildIslandGroundMaterial(), select);
                }

                if (data.modelSourcePath == OrganicWaterMeshMarker)
                {
                    return CreateImportedPiece(BuildOrganicWaterPlaceholderMesh(), data.modelSourcePath, data, BuildWaterMaterial(8f, CurrentWaterPreset), select);
                }

                if (data.modelSourcePath == WaterfallMeshMarker)
                {
                    return RestoreWaterfallPiece(data, select);
                }

                if (data.modelSourcePath == CartoonWaterfallMeshMarker)
                {
                    return RestoreCartoonWaterfallPiece(data, select);
                }

                if (IsAdditionalWaterfallMarker(data.modelSourcePath))
                {
                    return RestoreAdditionalWaterfallPiece(data, select);
                }

                if (data.modelSourcePath == TerrainMeshMarker)
                {
                    return CreateImportedPiece(CreateOceanGridMesh(2, 1f), data.modelSourcePath, data, BuildTerrainBrushMaterial(), select);
                }

                if (data.modelSourcePath == RoadSplineMeshMarker || data.modelSourcePath == RoadSplineMarkingMarker)
                {
                    var deckMesh = CreateOceanGridMesh(1, 1f);
                    return CreateImportedPiece(deckMesh, data.modelSourcePath, data, null, select);
                }

                if (!RuntimeObjImporter.TryLoad(data.modelSourcePath, out var mesh, out var status))
                {
                    Status = status;
                    return null;
                }

                return CreateImportedPiece(mesh, data.modelSourcePath, data, null, select);
            }

            var primitive = shape switch
            {
                BuildShape.Sphere => PrimitiveType.Sphere,
                BuildShape.Cylinder => PrimitiveType.Cylinder,
                BuildShape.Capsule => PrimitiveType.Capsule,
                _ => PrimitiveType.Cube
            };
            var gameObject = GameObject.CreatePrimitive(primitive);
            gameObject.transform.SetParent(pieceRoot);
            // A saved position takes priority, then the explicit placement point, then the ground
            // in front of the camera focus at a height of 0.5.
            gameObject.transform.position = data?.position ?? at ?? new Vector3(cameraFocus.x, 0.5f, cameraFocus.z);
            gameObject.transform.eulerAngles = data?.rotation ?? Vector3.zero;
            gameObject.transform.localScale = data?.scale ?? Vector3.one;
            var piece = gameObject.AddComponent<BuildPiece>();
            piece.Initialize(shape, data?.id, data?.behavior ?? GameBehavior.None, data?.textureId, null, data?.meshEdits, data?.colliderMode ?? ObjectColliderMode.Default, data?.definitionId);
            piece.SetGroup(data?.groupId);
            if (data?.avatar != null)
            {
                piece.SetAvatarAppearance(data.avatar);
            }
            gameObject.GetComponent<Renderer>().material.color = data?.color ?? PaintColor;
            if (!string.IsNullOrEmpty(data?.textureId) && data.textureId != "None")
            {
                ApplyTexture(piece, data.textureId);
            }

            if (piece.Behavior == GameBehavior.SmokeEffect || piece.Behavior == GameBehavior.FireEffect)
            {
                AttachParticleEffect(piece);
            }

            if (piece.Behavior == GameBehavior.PlayerSpawn && !piece.IsChibiAvatar)
            {
                DecorateHumanoid(piece.transform, true);
            }

            if (piece.IsChibiAvatar)
            {
                BuildAvatarBody(piece.transform, piece.Avatar, true);
            }

            Pieces.Add(piece);
            if (select) Select(piece);
            Status = $"Added {shape}. Use arrow keys to edit it.";

            // Saved mesh edits are replayed in order after the piece is registered.
            if (data?.meshEdits != null)
            {
                foreach (var operation in data.meshEdits)
                {
                    ApplyMeshOperation(piece, operation);
                }
            }
            ApplySavedEditableMesh(piece, data);

            if (data != null && data.colliderMode != ObjectColliderMode.Default)
            {
                SetCollider(piece, data.colliderMode, false);
            }
            ClearGrassUnderPiece(piece);
            return piece;
        }

        public void RandomizeTerrainSeed()
        {
            // Seeds range from 1 to 999998, because the integer overload of Random.Range excludes
            // its upper bound.
            TerrainSeed = UnityEngine.Random.Range(1, 999999);
            Status = $"Terrain seed changed to {TerrainSeed}. Choose a terrain style to generate it.";
        }

        private BuildPiece AddHillPiece(Vector3 position, string groupId)
        {
            var footprint = UnityEngine.Random.Range(6f, 10.5f);
            var height = UnityEngine.Random.Range(1.6f, 4.2f);
            var mesh = CreateHillMesh(footprint, height, UnityEngine.Random.Range(0f, 999f));
            var go = new GameObject("Hill");
            go.transform.SetParent(pieceRoot);
            // The hill sits slightly above y = 0, presumably to avoid z-fighting with flat ground
            // at that height.
            go.transform.position = new Vector3(position.x, 0.015f, position.z);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader != null) renderer.material = new Material(shader);
            renderer.material.color = new Color(0.2f + UnityEngine.Random.Range(-0.03f, 0.03f), 0.68f + UnityEngine.Random.Range(-0.05f, 0.05f), 0.27f);
            if (renderer.material.HasProperty("_Smoothness")) renderer.material.SetFloat("_Smoothness", 0.08f);
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            var piece = go.AddComponent<BuildPiece>();
            piece.Initialize(BuildShape.Cube);
            piece.SetGroup(groupId);
            Pieces.Add(piece);
            Select(piece);
            return piece;
        }

        private static Mesh CreateHillMesh(float footprint, float height, float noiseSeed)
        {
            var half = footprint * 0.5f;
            var vertices = new Vector3[(17) * (17)];
            var uv = new Vector2[vertices.Length];
            for (var z = 0; z <= 16; z++)
            {
                for (var x = 0; x <= 16; x++)
                {
                    var i = z * 17 + x;
                    var fx = x / 16f;
                    var fz = z / 16f;
                    var px = (fx - 0.5f) * footprint;
                    var pz = (fz - 0.5f) * footprint;
                    var distance = Mathf.Clamp01(Mathf.Sqrt(px * px + pz * pz) / half);
                    // Smoothstep falloff from the center, roughened with Perlin noise.
                    var mask = 1f - distance * distance * (3f - 2f * distance);
                    // The noise scales the height by between 0.72 and 1.06 of the requested value.
                    var ridge = mask * height * (0.72f + 0.34f * Mathf.PerlinNoise(noiseSeed + fx * 3.2f, noiseSeed + fz * 3.2f));
                    vertices[i] = new Vector3(px, Mathf.Max(0f, ridge), pz);
                    uv[i] = new Vector2(fx * 3f, fz * 3f);
                }
            }
            var triangles = new int[16 * 16 * 6];
            var t = 0;
            for (var z = 0; z < 16; z++)
            {
                for (var x = 0; x < 16; x++)
                {
                    var i = z * 17 + x;
                    var right = i + 1;
                    // The grid has 17 vertices per row, so adding 17 moves to the same column in
                    // the next row.
                    var up = i + 16 + 1;
                    var corner = up + 1;
                    triangles[t++] = i; triangles[t++] = up; triangles[t++] = right;
                    triangles[t++] = right; triangles[t++] = up; triangles[t++] = corner;
                }
            }
            var mesh = new Mesh { name = "Editable Hill" };
            mesh.indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uv;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
