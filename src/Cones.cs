/*
 * Draws a translucent red cone over each sentry camera's detection field, but only while
 * Scan.Holding, Shop.Has("scan2") and Security.Curfew all hold. Tick checks that gate on every
 * call. When the gate fails, it disables every stored cone once and uses _shown so the loop does
 * not repeat. When it passes, it walks Security.Targets and builds a cone through Make only for
 * live targets within range of the main camera. It then enables or disables each stored cone by
 * that same test. All cones share one lazily built material, and the map is keyed by target Id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XenoBreach
{
    // ── Detection cone ──────────────────────────────────────────────────────
    // A translucent mesh cone tracing a camera's detection field so you can see
    // exactly what each sentry covers.
    //
    // Each cone is parented to the camera itself with an identity local pose, so it
    // tracks pan/tilt for free.

    internal static class Cones
    {
        /// <summary>
        /// A renderer whose object has been destroyed compares equal to null under Unity's
        /// operator, so Tick treats that entry as missing and builds a new cone.
        /// </summary>
        private static readonly Dictionary<string, MeshRenderer> _cones = new Dictionary<string, MeshRenderer>();
        private static Material _mat;
        /// <summary>
        /// True once a Tick has passed the gate, so the hide loop runs once per drop of the gate
        /// rather than every frame.
        /// </summary>
        private static bool _shown;

        private static Material Mat()
        {
            // The material is cached only after a successful build; if the shader lookup fails,
            // null is returned and the lookup is retried on the next call.
            if (_mat != null) return _mat;
            // "Hidden/Internal-Colored" has the vertex-color + blend pass compiled
            // in, which is exactly what a translucent field needs.
            var sh = Shader.Find("Hidden/Internal-Colored");
            if (sh == null) return null;
            _mat = new Material(sh) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Additive with no depth write, drawn late so the field tints the
            // ground rather than fighting opaque geometry. Unlit: the field should
            // read as a warning, not as part of the lighting.
            _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _mat.SetInt("_ZWrite", 0);
            _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // 3050 is past Unity's standard transparent queue of 3000, so the field draws after
            // ordinary transparent objects.
            _mat.renderQueue = 3050;
            // With SrcAlpha/One blending this red is scaled by 0.07 and added, so places where the
            // side and the cap overlap come out brighter.
            _mat.color = new Color(1f, 0.25f, 0.2f, 0.07f);
            return _mat;
        }

        // A half-angle cone: apex at the attach point, opening along +Z. We unroll its
        // side into 18 triangles plus a round cap at the far end.
        private static MeshRenderer Make(Target t)
        {
            var mat = Mat();
            if (mat == null) return null;

            // Attach to the spotlight, else the tilt pivot, else the camera itself,
            // so the cone pans and tilts with it.
            Transform attach = null;
            try
            {
                // A missing spotlight falls back to pivotY, then to the camera's own transform;
                // any exception leaves attach null.
                attach = t.Cam.spotlight != null ? t.Cam.spotlight.transform
                       : t.Cam.pivotY != null ? t.Cam.pivotY
                       : t.Cam.transform;
            }
            catch { }
            // With no attach point there is nothing to follow, so no cone is built and Tick
            // retries on a later pass.
            if (attach == null) return null;

            // Read the live range and angle where the camera has them.
            float range = 12f, angle = 35f;
            try
            {
                // Values of 1 or less are treated as unset, and the defaults of 12 and 35 stay.
                if (t.Cam.detectionRange > 1f) range = t.Cam.detectionRange;
                if (t.Cam.detectionAngle > 1f) angle = t.Cam.detectionAngle;
            }
            catch { }

            // The angle is used as the semi-angle about the aim axis. Very wide values
            // are halved, and the result is clamped so the cone stays drawable.
            float half = Mathf.Clamp(angle > 90f ? angle * 0.5f : angle, 5f, 70f);
            // Rim radius at the far end: with range 12 and half 35, tan 35° ≈ 0.70, giving a
            // radius of about 8.4.
            float rim = range * Mathf.Tan(half * Mathf.Deg2Rad);

            const int seg = 18;
            // Vertex 0 is the apex, 1 to 18 lie on the rim, and 19 (seg + 1) is the centre of the
            // cap.
            var verts = new Vector3[seg + 2];
            // 18 segments each add one side triangle and one cap triangle, for 108 indices.
            var tris = new int[seg * 6]; // 3 side + 3 cap
            verts[0] = Vector3.zero;          // apex
            verts[seg + 1] = new Vector3(0f, 0f, range); // rim centre
            for (int i = 0; i < seg; i++)
            {
                float a = (i / (float)seg) * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(a) * rim, Mathf.Sin(a) * rim, range);
            }
            for (int i = 0; i < seg; i++)
            {
                // r1 wraps back to the first rim vertex: at i = 17, r0 = 18 and r1 = 1, which
                // closes the ring.
                int r0 = i + 1, r1 = ((i + 1) % seg) + 1;
                int o = i * 6;
                tris[o] = 0; tris[o + 1] = r0; tris[o + 2] = r1;       // side, one face
                // The cap winds opposite to the side; culling is off in the material, so both
                // faces show from either direction.
                tris[o + 3] = seg + 1; tris[o + 4] = r1; tris[o + 5] = r0; // cap at the rim
            }

            var mesh = new Mesh();
            mesh.vertices = verts;
            mesh.triangles = tris;
            // Bounds must match the new vertices, or the renderer could be culled while the cone
            // is on screen.
            mesh.RecalculateBounds();

            var go = new GameObject("XB_Cone");
            // worldPositionStays false keeps an identity local pose, so the apex sits on the
            // attach point and the cone opens along its forward axis.
            go.transform.SetParent(attach, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        // Build/show cones for live sentry lenses near the runner; hide the rest.
        public static void Tick()
        {
            if (!Scan.Holding || !Shop.Has("scan2") || !Security.Curfew)
            {
                if (_shown)
                {
                    foreach (var mr in _cones.Values) if (mr != null) mr.enabled = false;
                    _shown = false;
                }
                return;
            }
            _shown = true;

            var cam = Camera.main;
            if (cam == null) return;

            // Cones appear farther out than the scan itself reaches; a ScanRange of 20 gives 30.
            float rr = Plugin.ScanRange.Value * 1.5f;

            foreach (var t in Security.Targets)
            {
                if (t.Cam == null) continue;
                var dist = Vector3.Distance(cam.transform.position, t.Point);
                // Targets that are far away or not Live keep any cone they already have, but it is
                // disabled below.
                bool near = Security.Live(t) && dist < rr;

                MeshRenderer mr;
                _cones.TryGetValue(t.Id, out mr);
                if (near && mr == null)
                {
                    // A failed build is logged and nothing is stored, so the target is tried again
                    // on the next Tick.
                    try { mr = Make(t); } catch (Exception ex) { Plugin.L.LogWarning("Cone: " + ex.Message); }
                    if (mr != null) _cones[t.Id] = mr;
                }
                if (mr != null) mr.enabled = near;
            }
        }

        /// <summary>
        /// Forgets every cone and the shown flag, so the next passing Tick builds new cones for
        /// near targets.
        /// </summary>
        public static void Reset() { _cones.Clear(); _shown = false; }
    }
}
