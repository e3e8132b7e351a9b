// Stand-in for the game and its mod loader, which can't be had here: loads the plugins from a
// folder as the mod loader does, then spawns and starts one of each dressed monster as the game
// does, and prints what each ended up as.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Game;

public static class Host
{
    public static readonly Type[] Enemies = { typeof(FlowermanAI), typeof(SpringManAI), typeof(HoarderBugAI), typeof(JesterAI), typeof(CrawlerAI), typeof(CentipedeAI) };

    public static void Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: Game <plugins folder>"); Environment.Exit(2); }
        var manager = new GameObject("BepInEx_Manager");
        foreach (var dll in Directory.GetFiles(Path.GetFullPath(args[0]), "*.dll"))
            foreach (var t in Assembly.LoadFrom(dll).GetTypes())
                if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(t);
        foreach (var t in Enemies)
        {
            var e = Spawn(t);
            e.Start();
            Print(e.transform, 0);
        }
    }

    /// <summary>
    /// An enemy named after its class, with bones Root, Spine and Head, a skinned Body with
    /// materials Skin and Eyes, and a static Prop painted with Paint.
    /// </summary>
    public static EnemyAI Spawn(Type t)
    {
        var e = (EnemyAI)new GameObject(t.Name).AddComponent(t);
        var bones = new[] { "Root", "Spine", "Head" }.Select(n => Child(e.transform, n).transform).ToArray();
        var body = Child(e.transform, "Body").AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = t.Name + "Body", bindposes = new Matrix4x4[bones.Length] };
        body.bones = bones;
        body.rootBone = bones[0];
        body.sharedMaterials = new[] { Mat("Skin"), Mat("Eyes") };
        var prop = Child(e.transform, "Prop");
        prop.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = t.Name + "Prop" };
        prop.AddComponent<MeshRenderer>().sharedMaterial = Mat("Paint");
        return e;
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static Material Mat(string name) => new(Shader.Find("HDRP/Lit")) { name = name };

    private static void Print(Transform t, int depth)
    {
        var line = new string(' ', depth * 2) + t.name;
        var mesh = t.GetComponent<SkinnedMeshRenderer>()?.sharedMesh ?? t.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh != null) line += $" mesh={mesh.name}";
        foreach (var m in t.GetComponent<Renderer>()?.sharedMaterials ?? new Material[0])
            line += $" [{m.name}" + (m.HasProperty("_BaseColor") ? $" _BaseColor={m.GetColor("_BaseColor")}" : "")
                + (m.GetTexture("_BaseColorMap") is { } tex ? $" _BaseColorMap={tex.name}" : "") + "]";
        if (t.GetComponent<HDAdditionalLightData>() is { } l)
            line += $" light color={l.color} {l.intensity} lm range={l.range}";
        Console.WriteLine(line);
        for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), depth + 1);
    }
}
