// Stand-in for the Unity engine (UnityEngine), which can't be had here: a plain object and
// transform hierarchy, components and materials that keep what is set on them, and no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Engine objects that keep whatever is set on them and render nothing; every Object is recorded in
/// a list that Resources.FindObjectsOfTypeAll reads.
/// </summary>
public class Object
{
    /// <summary>
    /// Every object made is kept, so Resources.FindObjectsOfTypeAll can return the live ones.
    /// </summary>
    internal static readonly List<Object> All = new();

    public Object() => All.Add(this);

    public virtual string name { get; set; }

    /// <summary>
    /// Only null gives false here, while in Unity a destroyed object also gives false.
    /// </summary>
    public static implicit operator bool(Object o) => o != null;
}

public class GameObject : Object
{
    private readonly List<Component> comps = new();
    public int layer;
    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// Calls the component's Awake, private or not, as Unity does.
    /// </summary>
    public Component AddComponent(Type t)
    {
        var c = (Component)Activator.CreateInstance(t, true);
        c.gameObject = this;
        comps.Add(c);
        t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        return c;
    }

    public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();

    public Component GetComponentInChildren(Type t, bool includeInactive) => Walk(t).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(typeof(T)).Cast<T>().ToArray();

    /// <summary>
    /// This object's components, then its children's, depth first.
    /// </summary>
    private IEnumerable<Component> Walk(Type t) =>
        comps.Where(t.IsInstanceOfType).Concat(transform.children.SelectMany(c => c.gameObject.Walk(t)));
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponentInChildren(Type t, bool includeInactive) => gameObject.GetComponentInChildren(t, includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = new(1, 1, 1);
    public int childCount => children.Count;
    public Transform GetChild(int i) => children[i];

    /// <summary>
    /// worldPositionStays is ignored, unlike Unity, where true recomputes the local position,
    /// rotation and scale to keep the world pose.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
    }
}

public class Behaviour : Component { }
public class MonoBehaviour : Behaviour { }
public class ScriptableObject : Object { }

public class Renderer : Component
{
    private Material[] mats = new Material[0];
    private bool own;
    public uint renderingLayerMask = 1;
    public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    public bool receiveShadows = true;
    public Rendering.LightProbeUsage lightProbeUsage;
    public Rendering.ReflectionProbeUsage reflectionProbeUsage;

    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
    public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }

    /// <summary>
    /// The first read replaces the shared materials with this renderer's own copies, as Unity does.
    /// </summary>
    public Material[] materials
    {
        get
        {
            if (!own) { mats = mats.Select(m => new Material(m)).ToArray(); own = true; }
            return sharedMaterials;
        }
        set { sharedMaterials = value; own = true; }
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
    public Transform[] bones = new Transform[0];
    public Transform rootBone;
    public bool updateWhenOffscreen;
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Mesh : Object
{
    public Rendering.IndexFormat indexFormat;
    public Vector3[] vertices, normals;
    public int[] triangles;
    public BoneWeight[] boneWeights;
    public Matrix4x4[] bindposes = new Matrix4x4[0];
    public void RecalculateBounds() { }
}

public class Shader : Object
{
    public static Shader Find(string name) => new() { name = name };
}

public class Material : Object
{
    private readonly Dictionary<string, object> props = new();

    /// <summary>
    /// The shader is ignored, so HasProperty is true only for properties set since; in Unity it
    /// also reports every property the shader declares.
    /// </summary>
    public Material(Shader s) { }

    public Material(Material m)
    {
        name = m.name;
        props = new(m.props);
    }

    public void SetColor(string n, Color c) => props[n] = c;
    public void SetFloat(string n, float v) => props[n] = v;
    public void SetTexture(string n, Texture2D t) => props[n] = t;
    public void EnableKeyword(string k) { }
    public bool HasProperty(string n) => props.ContainsKey(n);
    public Color GetColor(string n) => props.TryGetValue(n, out var v) ? (Color)v : default;
    public Texture2D GetTexture(string n) => props.GetValueOrDefault(n) as Texture2D;
}

public class Texture2D : Object
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public enum TextureFormat { RGBA32 = 4 }

/// <summary>
/// No image is decoded: there is no renderer to show it.
/// </summary>
public static class ImageConversion
{
    /// <summary>
    /// Any non-empty data gives true, while Unity decodes the bytes and gives false for data it
    /// cannot read as an image.
    /// </summary>
    public static bool LoadImage(this Texture2D t, byte[] data) => data.Length > 0;
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
}

public static class Mathf
{
    public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public static Quaternion identity => new() { w = 1 };
}

public struct Matrix4x4 { }

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}
