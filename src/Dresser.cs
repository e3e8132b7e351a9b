/*
 * Decorates enemies when they spawn, using one binary file per monster kind stored next to the
 * plugin. Dress works out the monster key from the enemy's components and has Load parse and cache
 * that key's file. For each part it builds a mesh and a material once (PlainMesh or SkinnedMesh,
 * then Mat) and attaches them beside or under a renderer whose mesh name matches the part's
 * target. It then applies recolour entries to copies of matching renderers' materials and adds
 * point lights on named bones. Meshes, materials and textures are cached in the key's XData and
 * shared by every later enemy of that key, and a Dressed component marks each finished enemy and
 * holds its summary.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ChristmasMonsters;

/// <summary>
/// One attachment read from the file, where Kind 0 is a skinned piece and any other value is a
/// static piece. For skinned pieces, BoneSlots and Weights hold four entries per vertex, and each
/// slot indexes Bones, which holds bone names rather than transforms.
/// </summary>
internal class XPart
{
    public string Name, Target;
    public int Kind;
    public Color Base, Emis;
    public float Metallic, Smooth, EmisStr;
    public Vector3[] V, N;
    public string[] Bones;
    public int[] BoneSlots;
    public float[] Weights;
    public int[] Idx;
}

/// <summary>
/// A Submesh below zero applies the entry to every material slot, and a negative red channel in
/// Color leaves colours untouched.
/// </summary>
internal class XRecolor
{
    public string Target, Texture;
    public int Submesh;
    public Color Color;
    public bool Hide;
}

/// <summary>
/// A glow placed at Local, relative to the bone named Bone on the skinned mesh named Target.
/// </summary>
internal class XLight
{
    public string Target, Bone;
    public Vector3 Local;
    public Color Color;
    public float Lumen, Range;
}

/// <summary>
/// Parsed contents of one key's file plus the resources built from it. Meshes and Mats are keyed by
/// part index and Textures by file name, so each is built once per key.
/// </summary>
internal class XData
{
    public string Key;
    public List<XPart> Parts = new();
    public List<XRecolor> Recolors = new();
    public List<XLight> Lights = new();
    public readonly Dictionary<int, Mesh> Meshes = new();
    public readonly Dictionary<int, Material> Mats = new();
    public readonly Dictionary<string, Texture2D> Textures = new();
}

/// <summary>
/// Added when dressing ends; its presence stops Dress from running again on the same enemy.
/// </summary>
internal class Dressed : MonoBehaviour
{
    public string Summary;
}

internal static class Dresser
{
    /// <summary>
    /// Holds null for keys whose file is missing or failed to parse, so those files are not read
    /// again.
    /// </summary>
    private static readonly Dictionary<string, XData> cache = new();
    private const float EmissionScale = 1.6f;

    /// <summary>
    /// Returns the key of the first Map entry whose AI type is found on the enemy or any child,
    /// inactive ones included, or null when none matches.
    /// </summary>
    internal static string KeyOf(EnemyAI e)
    {
        foreach (var kv in Monsters.Map)
            if (e.GetComponentInChildren(kv.Value, true) != null) return kv.Key;
        return null;
    }

    internal static string Describe(EnemyAI e)
    {
        var d = e.GetComponent<Dressed>();
        return d != null ? d.Summary : $"{KeyOf(e)}: not dressed";
    }

    /// <summary>
    /// Leaves the enemy untouched when it is null, already dressed, of an unknown kind, switched
    /// off in config, or when its file cannot be loaded; a key absent from Enabled counts as on.
    /// </summary>
    internal static void Dress(EnemyAI e)
    {
        if (e == null || e.GetComponent<Dressed>() != null) return;
        var key = KeyOf(e);
        if (key == null) return;
        if (Plugin.Enabled.TryGetValue(key, out var on) && !on) return;
        var d = Load(key);
        if (d == null) return;
        var report = new System.Text.StringBuilder(key + ":");
        int added = 0, missed = 0;
        // Renderers are gathered before any piece is added, so new pieces are never picked as
        // hosts for parts or lights.
        var meshes = e.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var filters = e.GetComponentsInChildren<MeshFilter>(true);

        for (int i = 0; i < d.Parts.Count; i++)
        {
            var p = d.Parts[i];
            if (p.Kind == 0)
            {
                // The first skinned renderer whose mesh has the target name hosts the piece; a
                // part with no host is counted in missed.
                var host = meshes.FirstOrDefault(s => s.sharedMesh != null && s.sharedMesh.name == p.Target);
                if (host == null) { missed++; continue; }
                var go = new GameObject("Xmas " + p.Name) { layer = host.gameObject.layer };
                // The piece is made a sibling of the host with the host's local transform and
                // shares its bones and root bone, so it deforms with the same skeleton.
                go.transform.SetParent(host.transform.parent, false);
                go.transform.localPosition = host.transform.localPosition;
                go.transform.localRotation = host.transform.localRotation;
                go.transform.localScale = host.transform.localScale;
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = SkinnedMesh(d, i, host);
                smr.bones = host.bones;
                smr.rootBone = host.rootBone;
                smr.sharedMaterial = Mat(d, i);
                // Makes the renderer recompute its bounds from the animated bones every frame
                // instead of relying on the mesh's static bounds.
                smr.updateWhenOffscreen = true;
                Match(smr, host);
                added++;
                continue;
            }
            // Any other kind becomes a static piece parented to the host MeshFilter's transform
            // with no local offset, so it follows that object; render settings are copied only
            // when the host has a renderer.
            var hostF = filters.FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == p.Target);
            if (hostF == null) { missed++; continue; }
            var go2 = new GameObject("Xmas " + p.Name) { layer = hostF.gameObject.layer };
            go2.transform.SetParent(hostF.transform, false);
            go2.AddComponent<MeshFilter>().sharedMesh = PlainMesh(d, i);
            var mr = go2.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(d, i);
            var src = hostF.GetComponent<Renderer>();
            if (src != null) Match(mr, src);
            added++;
        }

        int tinted = 0;
        foreach (var rc in d.Recolors)
        {
            // Skinned renderers are searched first, and mesh renderers only when no skinned
            // renderer has the target mesh. This query runs after pieces are added.
            var hits = e.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(s => s.sharedMesh != null && s.sharedMesh.name == rc.Target)
                .Cast<Renderer>().ToList();
            if (hits.Count == 0)
                hits = e.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => { var f = r.GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null && f.sharedMesh.name == rc.Target; })
                    .Cast<Renderer>().ToList();
            foreach (var r in hits)
            {
                // Reading materials gives this renderer its own copies, so tinting one enemy
                // leaves the shared assets alone; the array must be assigned back for slot
                // replacements to take effect.
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (rc.Submesh >= 0 && i != rc.Submesh) continue;
                    // Hidden slots get the shared invisible material and skip texture and colour.
                    if (rc.Hide) { mats[i] = Invisible(); continue; }
                    if (!string.IsNullOrEmpty(rc.Texture) && Tex(d, rc.Texture) is Texture2D tex)
                        mats[i].SetTexture("_BaseColorMap", tex);
                    if (rc.Color.r >= 0f)
                    {
                        mats[i].SetColor("_BaseColor", rc.Color);
                        mats[i].SetColor("_Color", rc.Color);
                    }
                }
                r.materials = mats;
                // Counts renderers, so one renderer matched by two entries is counted twice.
                tinted++;
            }
        }

        int lit = 0;
        foreach (var l in d.Lights)
        {
            // Lights attach only to bones listed on a skinned host; a missing host or bone skips
            // the light without counting it anywhere.
            var host = meshes.FirstOrDefault(s => s.sharedMesh != null && s.sharedMesh.name == l.Target);
            var bone = host != null ? host.bones.FirstOrDefault(b => b != null && b.name == l.Bone) : null;
            if (bone == null) continue;
            var go = new GameObject("Xmas Glow");
            go.transform.SetParent(bone, false);
            go.transform.localPosition = l.Local;
            var hd = go.AddHDLight(HDLightTypeAndShape.Point);
            hd.SetIntensity(l.Lumen, LightUnit.Lumen);
            hd.range = l.Range;
            hd.color = l.Color;
            hd.EnableShadows(false);
            hd.lightlayersMask = LightLayerEnum.Everything;
            lit++;
        }

        report.Append($" {added} pieces attached, {missed} missing a target, {tinted} renderers recoloured, {lit} glow lights");
        // Dressed is added last, so an exception anywhere above leaves the enemy unmarked.
        e.gameObject.AddComponent<Dressed>().Summary = report.ToString();
        Plugin.Log.LogInfo("Dressed " + report);
    }

    /// <summary>
    /// Copies light-layer, shadow and probe settings from the host so the piece is lit like the
    /// object it is attached to.
    /// </summary>
    private static void Match(Renderer r, Renderer src)
    {
        r.renderingLayerMask = src.renderingLayerMask;
        r.shadowCastingMode = src.shadowCastingMode;
        r.receiveShadows = src.receiveShadows;
        r.lightProbeUsage = src.lightProbeUsage;
        r.reflectionProbeUsage = src.reflectionProbeUsage;
    }

    /// <summary>
    /// File layout, in order: a four-character magic, the key string, a part count and the parts, a
    /// recolour count and the recolours, and for XAC2 only a light count and the lights. Counts are
    /// Int32 and floats are singles, read little-endian by BinaryReader.
    /// </summary>
    private static XData Load(string key)
    {
        if (cache.TryGetValue(key, out var cached)) return cached;
        // Cached before reading, so a file that breaks off midway is not read again either.
        cache[key] = null;
        var path = Path.Combine(Plugin.Dir, key + ".xacc");
        // A missing file returns null, which stays cached.
        if (!File.Exists(path)) return null;
        var d = new XData();
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            var magic = new string(r.ReadChars(4));
            if (magic != "XAC1" && magic != "XAC2") { Plugin.Log.LogError(path + ": bad header"); return null; }
            d.Key = Str(r);
            int parts = r.ReadInt32();
            for (int i = 0; i < parts; i++)
            {
                // Per part: name, target, kind, base RGB, metallic, smoothness, emission RGB and
                // strength, vertex count, positions, then the same number of normals.
                var p = new XPart { Name = Str(r), Target = Str(r), Kind = r.ReadInt32() };
                p.Base = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                p.Metallic = r.ReadSingle();
                p.Smooth = r.ReadSingle();
                p.Emis = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                p.EmisStr = r.ReadSingle();
                int nv = r.ReadInt32();
                p.V = Vecs(r, nv);
                p.N = Vecs(r, nv);
                // Only skinned parts carry bone names and four slot-weight pairs per vertex; for
                // example, 100 vertices give 400 slots followed by 400 weights.
                if (p.Kind == 0)
                {
                    int nb = r.ReadInt32();
                    p.Bones = new string[nb];
                    for (int j = 0; j < nb; j++) p.Bones[j] = Str(r);
                    p.BoneSlots = new int[nv * 4];
                    for (int j = 0; j < nv * 4; j++) p.BoneSlots[j] = r.ReadInt32();
                    p.Weights = new float[nv * 4];
                    for (int j = 0; j < nv * 4; j++) p.Weights[j] = r.ReadSingle();
                }
                // Triangle indices follow for every kind.
                int ni = r.ReadInt32();
                p.Idx = new int[ni];
                for (int j = 0; j < ni; j++) p.Idx[j] = r.ReadInt32();
                d.Parts.Add(p);
            }
            int nr = r.ReadInt32();
            for (int i = 0; i < nr; i++)
                d.Recolors.Add(new XRecolor
                {
                    Target = Str(r), Submesh = r.ReadInt32(), Texture = Str(r),
                    Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    Hide = r.ReadInt32() != 0,
                });
            // XAC1 files end after the recolours and carry no lights.
            if (magic == "XAC2")
            {
                int nl = r.ReadInt32();
                for (int i = 0; i < nl; i++)
                    d.Lights.Add(new XLight
                    {
                        Target = Str(r), Bone = Str(r),
                        Local = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        Lumen = r.ReadSingle(), Range = r.ReadSingle(),
                    });
            }
        }
        Plugin.Log.LogInfo($"Loaded {key}: {d.Parts.Count} pieces, {d.Recolors.Count} recolours, {d.Lights.Count} lights");
        // Only a fully read file replaces the null placeholder.
        cache[key] = d;
        return d;
    }

    /// <summary>
    /// A string is an Int32 byte count followed by that many UTF-8 bytes.
    /// </summary>
    private static string Str(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));

    private static Vector3[] Vecs(BinaryReader r, int n)
    {
        var v = new Vector3[n];
        for (int i = 0; i < n; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        return v;
    }

    private static Mesh PlainMesh(XData d, int i)
    {
        if (d.Meshes.TryGetValue(i, out var m)) return m;
        var p = d.Parts[i];
        // More than 65000 vertices switches to 32-bit indices; for example, 70000 vertices use
        // UInt32 while 60000 stay UInt16.
        m = new Mesh { name = "Xmas " + p.Name, indexFormat = p.V.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        m.vertices = p.V;
        m.normals = p.N;
        m.triangles = p.Idx;
        m.RecalculateBounds();
        return d.Meshes[i] = m;
    }

    /// <summary>
    /// Turns part i's plain mesh into a skinned one by mapping its bone names onto the bone array
    /// of the first host seen. The result is cached under the same index and reused for later
    /// enemies of the key.
    /// </summary>
    private static Mesh SkinnedMesh(XData d, int i, SkinnedMeshRenderer smr)
    {
        if (d.Meshes.TryGetValue(i, out var m)) return m;
        var p = d.Parts[i];
        m = PlainMesh(d, i);
        // Dropped from the cache until weights are set, so a failure below leaves no half-built
        // mesh to be returned by a later call.
        d.Meshes.Remove(i);
        // Null bones get an empty name. slot holds the host index for each of the part's bone
        // names, or -1 where the host has no bone of that name.
        var names = smr.bones.Select(b => b ? b.name : "").ToList();
        var slot = p.Bones.Select(n => names.IndexOf(n)).ToArray();
        var bw = new BoneWeight[p.V.Length];
        for (int v = 0; v < p.V.Length; v++)
        {
            var ix = new int[4];
            var wt = new float[4];
            for (int k = 0; k < 4; k++)
            {
                // Influences on bones the host lacks get index 0 and weight 0, and the rest are
                // rescaled to sum to one. For example, 0.5, 0.3, 0.2, 0 with the second bone
                // absent become 0.5, 0, 0.2, 0, which sum to 0.7 and give about 0.714 and 0.286.
                int s = slot[p.BoneSlots[v * 4 + k]];
                ix[k] = s < 0 ? 0 : s;
                wt[k] = s < 0 ? 0f : p.Weights[v * 4 + k];
            }
            float sum = wt.Sum();
            // If every influence was dropped, the vertex is bound wholly to host bone 0.
            if (sum <= 0f) { wt[0] = 1f; sum = 1f; }
            bw[v] = new BoneWeight { boneIndex0 = ix[0], weight0 = wt[0] / sum, boneIndex1 = ix[1], weight1 = wt[1] / sum, boneIndex2 = ix[2], weight2 = wt[2] / sum, boneIndex3 = ix[3], weight3 = wt[3] / sum };
        }
        m.boneWeights = bw;
        // Bind poses come from the host mesh, because the bone indices now refer to the host's
        // bones.
        m.bindposes = smr.sharedMesh.bindposes;
        return d.Meshes[i] = m;
    }

    private static Material invisible;

    /// <summary>
    /// Builds one material shared by every hidden slot across all keys. It is a copy of the loaded
    /// FlowermanLeaves material when one exists, otherwise a fresh HDRP/Lit material.
    /// </summary>
    private static Material Invisible()
    {
        if (invisible != null) return invisible;
        var src = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "FlowermanLeaves");
        invisible = src != null ? new Material(src) : new Material(Shader.Find("HDRP/Lit"));
        invisible.name = "Xmas Invisible";
        invisible.SetColor("_BaseColor", new Color(0, 0, 0, 0));
        invisible.SetColor("_Color", new Color(0, 0, 0, 0));
        // Zero alpha with a 0.99 cutoff and alpha testing on makes every pixel fail the test, so
        // the surface draws nothing.
        invisible.SetFloat("_AlphaCutoffEnable", 1f);
        invisible.SetFloat("_AlphaCutoff", 0.99f);
        invisible.EnableKeyword("_ALPHATEST_ON");
        return invisible;
    }

    /// <summary>
    /// Builds an HDRP/Lit material for part i, cached by index; smoothness is clamped to the 0 to 1
    /// range.
    /// </summary>
    private static Material Mat(XData d, int i)
    {
        if (d.Mats.TryGetValue(i, out var m)) return m;
        var p = d.Parts[i];
        m = new Material(Shader.Find("HDRP/Lit")) { name = "Xmas " + p.Name };
        m.SetColor("_BaseColor", p.Base);
        m.SetFloat("_Metallic", p.Metallic);
        m.SetFloat("_Smoothness", Mathf.Clamp01(p.Smooth));
        if (p.EmisStr > 0f)
        {
            // Emission is the emission colour times strength times 1.6; for example, a strength of
            // 2 multiplies the RGB by 3.2.
            m.SetColor("_EmissiveColor", p.Emis * (p.EmisStr * EmissionScale));
            m.SetFloat("_EmissiveExposureWeight", 0f);
        }
        // Updates the material's keywords and passes to match the properties set above.
        HDMaterial.ValidateMaterial(m);
        return d.Mats[i] = m;
    }

    private static Texture2D Tex(XData d, string file)
    {
        if (d.Textures.TryGetValue(file, out var t)) return t;
        // Texture names are file paths relative to the plugin folder.
        var path = Path.Combine(Plugin.Dir, file);
        // A missing texture is cached as null and its slot keeps its own map, so the rest of the
        // monster is still dressed.
        if (!File.Exists(path)) { Plugin.Log.LogError(path + ": missing texture"); return d.Textures[file] = null; }
        // LoadImage replaces the 2x2 placeholder size with the image's own size, and Apply(true,
        // true) builds mipmaps, uploads the texture and drops the CPU-side copy.
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = file };
        t.LoadImage(File.ReadAllBytes(path));
        t.Apply(true, true);
        return d.Textures[file] = t;
    }
}
