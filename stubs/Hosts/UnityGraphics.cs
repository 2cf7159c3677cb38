// Stand-in for Unity's lights, cameras, textures, screen, UI (Canvas, Image, RawImage), HDRP volumes and
// TextMeshPro text. They keep what is set on them so it can be read back; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        /// <summary>
        /// Unlike Unity, where SetPixels32 fills the texture's pixel data, this stub ignores the
        /// pixels and Apply below uploads nothing.
        /// </summary>
        public void SetPixels32(Color32[] colors) { } // nothing is drawn
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed values, so both sides always read 1920 by 1080. Unity reports the
        /// current window's size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();
        /// <summary>
        /// The overrides argument is ignored and a repeated type is added again. In Unity, true
        /// marks every parameter as overridden, and adding a type the profile already has throws.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = new T();
            components.Add(component);
            return component;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> threshold = new(), intensity = new(), scatter = new();
        public VolumeParameter<Color> tint = new();
    }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> saturation = new(), postExposure = new(), contrast = new();
    }

    public class LiftGammaGain : VolumeComponent
    {
        public VolumeParameter<Vector4> gamma = new();
    }

    public class HDAdditionalCameraData : Component
    {
        public LayerMask volumeLayerMask;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
