// Stand-in for Unity's UnityEngine.Rendering enums that the plugin sets.
namespace UnityEngine.Rendering;

public enum IndexFormat { UInt16, UInt32 }
public enum ShadowCastingMode { Off, On }
public enum LightProbeUsage { Off, BlendProbes }
public enum ReflectionProbeUsage { Off, BlendProbes }
