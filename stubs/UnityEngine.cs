// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, game objects with
// components and a transform hierarchy, the math types and the assets the plugin touches. Rendering
// calls are no-ops: the renderer is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Unity objects test as false when missing; destruction is not modelled.
        public static implicit operator bool(Object o) => !(o is null);

        public static Object Instantiate(Object original)
        {
            // This is a shallow copy: a copied GameObject shares the original's component list and
            // transform, whereas Unity's Instantiate copies the whole hierarchy with new
            // components.
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type));
            // As in Unity, Awake runs as soon as the component is added.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public Component GetComponentInChildren(Type type, bool includeInactive) => InChildren(type).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T)).Cast<T>().ToArray();

        // Depth first: this object's components, then each child's subtree in order.
        internal IEnumerable<Component> InChildren(Type type) =>
            components.Where(type.IsInstanceOfType).Concat(transform.children.SelectMany(t => t.gameObject.InChildren(type)));

        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    // Only a local position: the rigs here carry no rotation or scale.
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Transform parent
        {
            get => parentTransform;
            // Keeps localPosition, so the world position moves with the new parent, whereas
            // Unity's parent setter keeps the world position and changes localPosition instead.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        /// <summary>
        /// Read-only here, unlike Unity's position, which can also be set.
        /// </summary>
        public Vector3 position => parent ? parent.position + localPosition : localPosition;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.Translate(position);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }

        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Shader : Object
    {
        private static readonly List<Shader> made = new List<Shader>();
        internal readonly string[] properties;

        // Shaders come from the game's content; Find sees those made so far, the latest first.
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
            made.Add(this);
        }

        public static Shader Find(string name) => made.LastOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public Shader shader { get; }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var t) ? t as Texture : null;
        public void SetTexture(string name, Texture value) => SetValue(name, value);
        public void SetColor(string name, Color value) => SetValue(name, value);
        public void SetFloat(string name, float value) => SetValue(name, value);

        // A property the shader does not know is not kept.
        private void SetValue(string name, object value) { if (HasProperty(name)) values[name] = value; }
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain arguments are ignored, whereas Unity uses them for the texture
        /// it makes.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void Compress(bool highQuality) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // Takes the size from the PNG header; the pixels are not decoded, as nothing here draws them.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only a PNG passes here, whereas Unity's LoadImage also reads JPEG.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int BigEndian(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = BigEndian(16);
            tex.height = BigEndian(20);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect and pivot are dropped, whereas a Unity sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z + w * w);
        public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Matrix4x4
    {
        // Held as System.Numerics' row-vector matrix, the transpose of Unity's column-vector one;
        // System.Numerics does the products and the inverse.
        private System.Numerics.Matrix4x4 n;

        public static Matrix4x4 identity => new Matrix4x4 { n = System.Numerics.Matrix4x4.Identity };

        public static Matrix4x4 Translate(Vector3 v) =>
            new Matrix4x4 { n = System.Numerics.Matrix4x4.CreateTranslation(v.x, v.y, v.z) };

        // As in Unity, a singular matrix has the zero matrix as its inverse.
        public Matrix4x4 inverse => System.Numerics.Matrix4x4.Invert(n, out var i) ? new Matrix4x4 { n = i } : default;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { n = b.n * a.n };

        public Vector4 GetColumn(int index)
        {
            switch (index)
            {
                case 0: return new Vector4(n.M11, n.M12, n.M13, n.M14);
                case 1: return new Vector4(n.M21, n.M22, n.M23, n.M24);
                case 2: return new Vector4(n.M31, n.M32, n.M33, n.M34);
                case 3: return new Vector4(n.M41, n.M42, n.M43, n.M44);
                default: throw new IndexOutOfRangeException("Invalid column index!");
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            var q = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(p.x, p.y, p.z), n);
            return new Vector3(q.X, q.Y, q.Z);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Raises sceneLoaded before returning, whereas Unity finishes the load and raises it on a
        /// later frame.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
