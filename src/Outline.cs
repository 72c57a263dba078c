using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace XenoBreach;

/// <summary>
/// 3D targeting: three clones of the machine's live meshes, riding its transform so they stay attached.
/// A ROUND NEON RIM (~3 cm off the silhouet in the machine's own local space, so it scales with its size
/// on the street), a faint tint, and an X-RAY echo drawn only where something solid stands in front
/// of the machine.
/// </summary>
internal static class Outline
{
    static Material _rim, _tint, _xray;
    static bool _tried, _ok;
    static MaterialPropertyBlock _mpb;
    /// <summary>
    /// The first read builds the materials. Setup runs only once, so if it failed, outlines stay
    /// off until restart.
    /// </summary>
    public static bool Available { get { Init(); return _ok; } }

    static Material Make(Shader sh, CullMode cull, CompareFunction ztest, bool additive)
    {
        var m = new Material(sh);
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        m.SetInt("_Cull", (int)cull);
        m.SetInt("_ZTest", (int)ztest);
        // With depth writes off, the clones do not hide each other or the machine.
        m.SetInt("_ZWrite", 0);
        m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
        // Queue 3100 is past the transparent queue (3000), so the clones draw after ordinary
        // transparent geometry.
        m.renderQueue = 3100;
        return m;
    }

    static void Init()
    {
        if (_tried) return;
        _tried = true;
        try
        {
            var sh = Shader.Find("Hidden/Internal-Colored");
            if (sh == null) { Plugin.L.LogWarning("[outline] glow shader not available: using boxes"); return; }
            // Culling front faces leaves only the inner back faces of the enlarged copy. These
            // show as a border around the silhouette without covering the body.
            _rim = Make(sh, CullMode.Front, CompareFunction.LessEqual, true);      // rim shell
            _tint = Make(sh, CullMode.Back, CompareFunction.LessEqual, true);       // faint body tint
            // ZTest Greater draws only where something nearer is already in the depth buffer, so
            // the echo appears just behind walls.
            _xray = Make(sh, CullMode.Back, CompareFunction.Greater, true);         // echo behind walls
            _mpb = new MaterialPropertyBlock();
            _ok = true;
            Plugin.L.LogInfo("[outline] 3D glow ready");
        }
        catch (Exception e) { Plugin.L.LogWarning($"[outline] setup failed: {e.Message}"); }
    }

    static MeshRenderer Copy(Transform parent, Mesh mesh, Material mat, string name)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        // Not keeping the world position puts the clone at the parent's origin with an identity
        // local transform, so it inherits the parent's full transform.
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        // One material slot per submesh, otherwise submeshes beyond the first would not draw.
        var mats = new Material[mesh.subMeshCount];
        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
        r.sharedMaterials = mats;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return r;
    }

    // A skinned mesh can't ride onto a static one: bones, pose and rest bounds come across
    // and it tracks whatever the game animates underneath.
    static SkinnedMeshRenderer CopySkinned(SkinnedMeshRenderer src, Material mat, string name)
    {
        var go = new GameObject(name) { layer = src.gameObject.layer };
        // The skinned clone is placed as a sibling with the same local transform, and the bones
        // deform it the same way.
        go.transform.SetParent(src.transform.parent, false);
        go.transform.localPosition = src.transform.localPosition;
        go.transform.localRotation = src.transform.localRotation;
        go.transform.localScale = src.transform.localScale;
        var r = go.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = src.sharedMesh;
        r.bones = src.bones;
        r.rootBone = src.rootBone;
        r.localBounds = src.localBounds;   // avatars animate past their bind pose
        // Keeps the bone pose updating even when the bounds say the mesh is off screen.
        r.updateWhenOffscreen = true;
        var mats = new Material[src.sharedMesh.subMeshCount];
        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
        r.sharedMaterials = mats;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return r;
    }

    // The rims hug the silhouet (~3 cm out) and tubing thinner BY ITS SIZE gets the cap - so the marking stays a
    // neon tube that scales with the machine instead of a ring strapped far off it, identical on every machine.
    static Set Build(Target t, Renderer[] rs)
    {
        var set = new Set();
        foreach (var r in rs)
        {
            try
            {
                var sm = r.TryCast<SkinnedMeshRenderer>();
                if (sm != null)
                {
                    if (sm.sharedMesh == null) continue;
                    // Skinned bodies get skinned clones for tint and x-ray only (no rim); they follow the pose.
                    set.Tints.Add(CopySkinned(sm, _tint, "XB_Tint"));
                    set.Xray.Add(CopySkinned(sm, _xray, "XB_Xray"));
                    set.Skinned = true;   // stronger halo and tint
                    set.Root ??= r.gameObject;
                    continue;
                }
                var mr = r.TryCast<MeshRenderer>();
                if (mr == null) continue;
                var mf = mr.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                // The rim is a copy of the mesh scaled up about its bounds center and drawn with front faces
                // culled; the offset stays about 3 cm in world terms whatever the machine's size.
                var c = mesh.bounds.center;
                // lossyScale (1,1,1) has magnitude √3 ≈ 1.73, and 0.58 ≈ 1/√3 cancels that. A
                // 2-unit diagonal at unit scale gives size ≈ 2. The 0.05 floor keeps the division
                // below bounded.
                float size = Mathf.Max(0.05f, mesh.bounds.size.magnitude * r.transform.lossyScale.magnitude * 0.58f);
                // Size 2: 0.045/2 = 0.0225, raised to 0.03, giving 1.03. Size 0.1: 0.45, capped at
                // 0.25, giving 1.25.
                float rimScale = 1f + Mathf.Clamp(0.045f / size, 0.03f, 0.25f);   // ~3 cm world off the silhouet, capped for tiny machines
                var rim = Copy(r.transform, mesh, _rim, "XB_Rim");                // local space: tracks its scaling size
                rim.transform.localScale = Vector3.one * rimScale;
                // Offsetting by c*(1-s) keeps the bounds center fixed: c*s + c*(1-s) = c.
                rim.transform.localPosition = c * (1f - rimScale);
                set.Rims.Add((rim, rimScale));
                set.Tints.Add(Copy(r.transform, mesh, _tint, "XB_Tint"));
                set.Xray.Add(Copy(r.transform, mesh, _xray, "XB_Xray"));
                set.Root ??= r.gameObject;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[outline] {e.Message}"); }
        }
        return set;
    }

    // Every clone shares one material: the block makes each copy its own color.
    static void Paint(Renderer r, Color c)
    {
        if (r == null) return;
        // The one shared block is cleared first so nothing from the previous renderer carries
        // over.
        _mpb.Clear();
        _mpb.SetColor("_Color", c);
        r.SetPropertyBlock(_mpb);
    }

    public static bool Show(Target t, Renderer[] rs, Color c, bool selected)
    {
        if (!Available || rs == null || rs.Length == 0) return false;
        // A set is rebuilt when its root object is gone, as after a scene change.
        if (!_sets.TryGetValue(t.Id, out var set) || set.Root == null)
        {
            // Clones that outlived the root go first, so none stays shown out of reach.
            if (set != null)
            {
                foreach (var (rim, _) in set.Rims) if (rim != null) UnityEngine.Object.Destroy(rim.gameObject);
                foreach (var clone in set.Tints) if (clone != null) UnityEngine.Object.Destroy(clone.gameObject);
                foreach (var clone in set.Xray) if (clone != null) UnityEngine.Object.Destroy(clone.gameObject);
            }
            set = Build(t, rs); _sets[t.Id] = set;
        }
        // Nothing was cloned, so it reports false just as when outlines are unavailable.
        if (set.Rims.Count == 0 && set.Tints.Count == 0) return false;

        // The pulse swings between 0.6 and 1.0, about 1.4 times a second (9 rad/s).
        float pulse = selected ? 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 9f) : 1f;
        var edge = new Color(c.r, c.g, c.b, c.a * pulse * (selected ? 1f : 0.85f));          // the neon tube itself
        float m = set.Skinned ? (selected ? 0.45f : 0.28f) : (selected ? 0.22f : 0.12f);      // halo:
        // The halo breathes between 0.7 and 1.0 of its base strength.
        var halo = new Color(c.r, c.g, c.b, c.a * m * (0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f)));
        var inside = new Color(c.r, c.g, c.b, c.a * (set.Skinned ? 0.40f : 0.28f));          // x-ray echo

        foreach (var (rim, rimScale) in set.Rims)
        {
            if (rim == null) continue;   // can follow a rebuild
            rim.enabled = true;
            Paint(rim, edge);
            float tubeScale = selected ? 1.6f : 1f;
            // Computed from the stored base every call, so selection never compounds. 1.03 becomes
            // 1.048 when selected and returns to 1.03 after.
            float scale = 1f + (rimScale - 1f) * tubeScale;
            var filter = rim.GetComponent<MeshFilter>();
            Vector3 center = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds.center : Vector3.zero;
            rim.transform.localScale = Vector3.one * scale;
            rim.transform.localPosition = center * (1f - scale);   // scale about the mesh center
        }
        foreach (var clone in set.Tints)
        {
            if (clone != null) { clone.enabled = true; Paint(clone, halo); }
        }
        foreach (var clone in set.Xray)
        {
            if (clone != null) { clone.enabled = true; Paint(clone, inside); }
        }
        set.On = true;
        return true;
    }

    public static void Hide(Target t)
    {
        // Only the Id is read, which lets HideAll pass bare targets. A set that is not shown is
        // left untouched.
        if (t == null || !_sets.TryGetValue(t.Id, out var set) || !set.On) return;
        set.On = false;
        foreach (var (rim, _) in set.Rims)
        {
            if (rim != null) rim.enabled = false;
        }
        foreach (var clone in set.Tints) if (clone != null) clone.enabled = false;
        foreach (var clone in set.Xray) if (clone != null) clone.enabled = false;
    }

    public static void HideAll()
    {
        foreach (var id in _sets.Keys) Hide(new Target { Id = id });
    }

    /// <summary>
    /// Destroys the clone objects and forgets the sets. The materials stay and Init is not rerun.
    /// </summary>
    public static void Reset()
    {
        foreach (var set in _sets.Values)
        {
            foreach (var (rim, _) in set.Rims)
            {
                try { if (rim != null) UnityEngine.Object.Destroy(rim.gameObject); } catch { }
            }
            foreach (var clone in set.Tints)
            {
                try { if (clone != null) UnityEngine.Object.Destroy(clone.gameObject); } catch { }
            }
            foreach (var clone in set.Xray)
            {
                try { if (clone != null) UnityEngine.Object.Destroy(clone.gameObject); } catch { }
            }
        }
        _sets.Clear();
    }

    static readonly Dictionary<string, Set> _sets = new ();
    class Set
    {
        public GameObject Root;
        public bool On, Skinned;
        public List<(MeshRenderer rim, float rimScale)> Rims = new (); public List<Renderer> Tints = new (), Xray = new ();
    }
}
