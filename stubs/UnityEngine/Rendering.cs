// Stand-in for the engine's camera and rendering objects (UnityEngine Camera, Shader, Material, Texture2D, Renderer, LineRenderer, MaterialPropertyBlock); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A perspective camera; screen points are in pixels, origin bottom-left, z the depth.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");

        private float HalfHeight => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        private float Aspect => Screen.width / (float)Screen.height;

        public Ray ScreenPointToRay(Vector3 position)
        {
            var local = new Vector3((2f * position.x / Screen.width - 1f) * HalfHeight * Aspect,
                (2f * position.y / Screen.height - 1f) * HalfHeight, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((local.x / (local.z * HalfHeight * Aspect) + 1f) * 0.5f * Screen.width,
                (local.y / (local.z * HalfHeight) + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly string[] builtIn = { "Sprites/Default", "Unlit/Color", "Standard" };
        private Shader(string name) { this.name = name; }
        /// <summary>
        /// Only these three names resolve in this stub. Any other name gives null, even where the
        /// engine would find a shader included in the build.
        /// </summary>
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader(name) : null;
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub. Pixels are one Color array
        /// in row-major order, with y counting rows.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// In this stub, coordinates outside the texture throw an index exception, whereas Unity
        /// clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Uploads to the graphics card in the engine; there is none here.
        /// </summary>
        public void Apply() { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : new Color(0f, 0f, 0f, 0f);
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            properties.colors.Clear();
            foreach (var item in block.colors) properties.colors[item.Key] = item.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.colors.Clear();
            foreach (var item in properties.colors) block.colors[item.Key] = item.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }
}
