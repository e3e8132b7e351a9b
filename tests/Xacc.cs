/*
 * Builds test data files in the binary layout the plugin reads: a four-byte ASCII magic, the key,
 * then count-prefixed parts, recolours and, for XAC2 only, lights, all written little-endian by
 * BinaryWriter, with each string as an int byte count followed by its UTF-8 bytes.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ChristmasMonsters.Tests;

internal static class Xacc
{
    /// <summary>
    /// Writes key.xacc into the plugin's folder in the layout that Dresser.Load reads; only XAC2
    /// carries lights.
    /// </summary>
    internal static void Save(string magic, string key, XPart[] parts = null, XRecolor[] recolors = null, XLight[] lights = null)
    {
        using var w = new BinaryWriter(File.Create(Path.Combine(Plugin.Dir, key + ".xacc")));
        w.Write(Encoding.ASCII.GetBytes(magic));
        Str(w, key);
        w.Write(parts?.Length ?? 0);
        foreach (var p in parts ?? new XPart[0])
        {
            Str(w, p.Name);
            Str(w, p.Target);
            w.Write(p.Kind);
            Rgb(w, p.Base);
            w.Write(p.Metallic);
            w.Write(p.Smooth);
            Rgb(w, p.Emis);
            w.Write(p.EmisStr);
            w.Write(p.V.Length);
            // Positions then normals, both counted by the one V.Length, so N must be as long as V.
            foreach (var v in p.V.Concat(p.N)) Vec(w, v);
            if (p.Kind == 0)
            {
                w.Write(p.Bones.Length);
                foreach (var b in p.Bones) Str(w, b);
                // No count precedes slots or weights; the data here holds four per vertex, 12 for
                // three vertices.
                foreach (var s in p.BoneSlots) w.Write(s);
                foreach (var x in p.Weights) w.Write(x);
            }
            w.Write(p.Idx.Length);
            foreach (var i in p.Idx) w.Write(i);
        }
        w.Write(recolors?.Length ?? 0);
        foreach (var r in recolors ?? new XRecolor[0])
        {
            Str(w, r.Target);
            w.Write(r.Submesh);
            // No texture is written as an empty string.
            Str(w, r.Texture ?? "");
            Rgb(w, r.Color);
            // Hide is stored as an int, 1 or 0.
            w.Write(r.Hide ? 1 : 0);
        }
        if (magic != "XAC2") return;
        w.Write(lights?.Length ?? 0);
        foreach (var l in lights ?? new XLight[0])
        {
            Str(w, l.Target);
            Str(w, l.Bone);
            Vec(w, l.Local);
            Rgb(w, l.Color);
            w.Write(l.Lumen);
            w.Write(l.Range);
        }
    }

    private static void Str(BinaryWriter w, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        w.Write(b.Length);
        w.Write(b);
    }

    private static void Rgb(BinaryWriter w, Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); }

    private static void Vec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
}
