// Stand-in for Unity's High Definition Render Pipeline (UnityEngine.Rendering.HighDefinition):
// lights and materials only keep or accept what is set, and nothing is rendered.
namespace UnityEngine.Rendering.HighDefinition;

public enum HDLightTypeAndShape { Point }
public enum LightUnit { Lumen }
public enum LightLayerEnum { Everything = 255 }

public class HDAdditionalLightData : MonoBehaviour
{
    public float intensity, range;
    public LightUnit lightUnit;
    public Color color;
    public bool shadows;
    public LightLayerEnum lightlayersMask;

    public void SetIntensity(float v, LightUnit unit) { intensity = v; lightUnit = unit; }
    public void EnableShadows(bool on) => shadows = on;
}

public static class GameObjectExtension
{
    public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape shape) => go.AddComponent<HDAdditionalLightData>();
}

public static class HDMaterial
{
    public static bool ValidateMaterial(Material m) => true;
}
