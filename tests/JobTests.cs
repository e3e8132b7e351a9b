using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Game;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace ChristmasMonsters.Tests;

/// <summary>
/// The plugin's settings, patch and data cache are static, so every case runs in this one class
/// against one Plugin, each monster key read once.
/// </summary>
public class JobTests
{
    static JobTests()
    {
        var guid = typeof(Plugin).GetCustomAttribute<BepInPlugin>().GUID;
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        // Only Reindeer Thumper is written, so the load test expects thumper off and every other
        // key on by default.
        File.WriteAllText(Path.Combine("BepInEx", "config", guid + ".cfg"), "[Christmas monsters]\nReindeer Thumper = false\n");
        new GameObject("Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// Three zero vectors, used as both positions and normals of a one-triangle part.
    /// </summary>
    private static readonly Vector3[] Tri = new Vector3[3];

    /// <summary>
    /// Its file lists bones Head, Root and a Tail the host lacks; the host's order is Root, Spine,
    /// Head.
    /// </summary>
    private static readonly Lazy<EnemyAI> Hoarder = new(() =>
    {
        // Hat is skinned to the body, Bow is static on the prop, and Lost names a mesh the host
        // never makes; the Tail light has no host bone.
        Xacc.Save("XAC2", "hoarder",
            new[]
            {
                new XPart { Name = "Hat", Target = "HoarderBugAIBody", Kind = 0, Base = new Color(1, 0, 0), Emis = new Color(0, 1, 0), EmisStr = 2, V = Tri, N = Tri, Idx = new[] { 0, 1, 2 },
                    Bones = new[] { "Head", "Root", "Tail" }, BoneSlots = new[] { 0, 1, 0, 0, 2, 1, 1, 1, 2, 2, 2, 2 }, Weights = new[] { .3f, .3f, 0, 0, .5f, .5f, 0, 0, 1, 0, 0, 0 } },
                new XPart { Name = "Bow", Target = "HoarderBugAIProp", Kind = 1, V = Tri, N = Tri, Idx = new[] { 0, 1, 2 } },
                new XPart { Name = "Lost", Target = "NoSuchMesh", Kind = 1, V = Tri, N = Tri, Idx = new[] { 0, 1, 2 } },
            },
            lights: new[]
            {
                new XLight { Target = "HoarderBugAIBody", Bone = "Head", Color = new Color(1, .5f, 0), Lumen = 400, Range = 3 },
                new XLight { Target = "HoarderBugAIBody", Bone = "Tail", Lumen = 400, Range = 3 },
            });
        return Started(typeof(HoarderBugAI));
    });

    /// <summary>
    /// Spawns and starts a monster as Host.Main does; the tests expect dressing to be done once
    /// Start returns.
    /// </summary>
    private static EnemyAI Started(Type t)
    {
        var e = Host.Spawn(t);
        e.Start();
        return e;
    }

    private static string Logged(Action a)
    {
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { a(); } finally { Console.SetOut(was); }
        return log.ToString();
    }

    [Fact]
    public void Load_ReadsOneSettingPerMonsterFromTheConfigFile()
    {
        Assert.False(Plugin.Enabled["thumper"]);
        Assert.All(Monsters.Map.Keys.Where(k => k != "thumper"), k => Assert.True(Plugin.Enabled[k]));
    }

    [Fact]
    public void Dress_SkinsToHostBonesAndParentsStaticPieces()
    {
        var e = Hoarder.Value;
        var skinned = e.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        var hat = skinned.Single(s => s.name == "Xmas Hat");
        var w = hat.sharedMesh.boneWeights;
        // Host bones are Root=0, Spine=1, Head=2. Vertex 0 uses file slots 0 and 1, Head and Root
        // at .3 each, which come out as indices 2 and 0 at .5 each.
        Assert.Equal((2, 0, .5f, .5f), (w[0].boneIndex0, w[0].boneIndex1, w[0].weight0, w[0].weight1));
        // Vertex 1 puts .5 on Tail, which the host lacks, and .5 on Root; the Tail share drops to
        // 0 and Root takes 1.
        Assert.Equal((0f, 1f), (w[1].weight0, w[1].weight1));
        // Vertex 2 is all Tail, so it falls back to host bone 0, Root, at full weight.
        Assert.Equal((0, 1f), (w[2].boneIndex0, w[2].weight0));
        Assert.Equal(3, hat.sharedMesh.bindposes.Length);
        Assert.Same(skinned[0].bones, hat.bones);
        Assert.Equal(new Color(1, 0, 0), hat.sharedMaterial.GetColor("_BaseColor"));
        Assert.Equal(3.2f, hat.sharedMaterial.GetColor("_EmissiveColor").g);

        var prop = e.GetComponentsInChildren<MeshFilter>(true)[0];
        Assert.Equal("Xmas Bow", prop.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh.name);
    }

    [Fact]
    public void Recolour_TintsRetexturesAndHidesOnlyTheGivenSlots()
    {
        File.WriteAllBytes(Path.Combine(Plugin.Dir, "snow.png"), new byte[] { 1 });
        // Slot 0 gets a texture and a negative red, slot 1 only a red tint, and slot -1 on the
        // prop hides every slot.
        Xacc.Save("XAC1", "bracken", recolors: new[]
        {
            new XRecolor { Target = "FlowermanAIBody", Submesh = 0, Texture = "snow.png", Color = new Color(-1, 0, 0) },
            new XRecolor { Target = "FlowermanAIBody", Submesh = 1, Color = new Color(1, 0, 0) },
            new XRecolor { Target = "FlowermanAIProp", Submesh = -1, Hide = true },
        });
        var e = Host.Spawn(typeof(FlowermanAI));
        var body = e.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        // Taken before Start, to check afterwards that the original shared materials were left
        // unchanged.
        var shared = body.sharedMaterials;
        var prop = e.GetComponentsInChildren<MeshRenderer>(true)[0];
        // Two slots on the prop, so the check below shows that -1 reaches all of them.
        prop.sharedMaterials = new[] { prop.sharedMaterial, prop.sharedMaterial };
        e.Start();

        var mats = body.sharedMaterials;
        Assert.Equal("snow.png", mats[0].GetTexture("_BaseColorMap").name);
        Assert.False(mats[0].HasProperty("_BaseColor"));
        Assert.Equal(new Color(1, 0, 0), mats[1].GetColor("_BaseColor"));
        Assert.Null(mats[1].GetTexture("_BaseColorMap"));
        Assert.All(shared, m => Assert.False(m.HasProperty("_BaseColor") || m.HasProperty("_BaseColorMap")));
        Assert.All(prop.sharedMaterials, m => Assert.Equal("Xmas Invisible", m.name));
        // XAC1 ends after the recolours and is read with no lights.
        Assert.Equal("bracken: 0 pieces attached, 0 missing a target, 3 renderers recoloured, 0 glow lights", Dresser.Describe(e));
    }

    [Fact]
    public void Lights_SitOnTheirBoneAndSkipAMissingOne()
    {
        var head = Hoarder.Value.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones[2];
        var l = head.GetChild(0).GetComponent<HDAdditionalLightData>();
        Assert.Equal((new Color(1, .5f, 0), 400f, LightUnit.Lumen, 3f), (l.color, l.intensity, l.lightUnit, l.range));
        Assert.EndsWith(" 1 glow lights", Dresser.Describe(Hoarder.Value));
    }

    [Fact]
    public void Off_LeavesAMonsterWhoseSettingIsFalseUndressed()
    {
        Xacc.Save("XAC2", "thumper");
        Assert.Equal("thumper: not dressed", Dresser.Describe(Started(typeof(CrawlerAI))));
    }

    [Fact]
    public void Data_MissingBadOrBrokenFilesLeaveTheMonsterUndressed()
    {
        File.Delete(Path.Combine(Plugin.Dir, "coilhead.xacc"));
        Assert.Equal("coilhead: not dressed", Dresser.Describe(Started(typeof(SpringManAI))));

        Xacc.Save("XACX", "jester");
        EnemyAI e = null;
        Assert.Contains("jester.xacc: bad header", Logged(() => e = Started(typeof(JesterAI))));
        Assert.Equal("jester: not dressed", Dresser.Describe(e));

        Xacc.Save("XAC2", "flea", new[] { new XPart { Name = "Cut", Target = "CentipedeAIBody", Kind = 1, V = Tri, N = Tri, Idx = new[] { 0, 1, 2 } } });
        var path = Path.Combine(Plugin.Dir, "flea.xacc");
        // Cuts the last 10 bytes, the two empty counts and half the last index, so reading fails
        // inside the part after the header passed.
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..^10]);
        Assert.Contains("Dressing CentipedeAI failed", Logged(() => e = Started(typeof(CentipedeAI))));
        Assert.Equal("flea: not dressed", Dresser.Describe(e));
        // The broken file is read once: a second monster neither reads nor reports it again.
        Assert.Equal("", Logged(() => Started(typeof(CentipedeAI))));
    }

    [Fact]
    public void Report_CountsWhatWasDoneAndDressesOnce()
    {
        var e = Hoarder.Value;
        var children = e.transform.childCount;
        Assert.Equal("hoarder: 2 pieces attached, 1 missing a target, 0 renderers recoloured, 1 glow lights", Dresser.Describe(e));
        // A second Start logs nothing and adds no children, so the monster is dressed only once.
        Assert.Equal("", Logged(e.Start));
        Assert.Equal(children, e.transform.childCount);
    }
}
