// Stand-in for UnityEngine: renderers, meshes, materials and textures; nothing is drawn, every value set is kept; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Always false, while in Unity it is true whenever any camera sees the renderer.
        /// </summary>
        public bool isVisible => false;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        internal virtual Mesh DrawnMesh => null;
        /// <summary>
        /// Rotation is left out: only the center is transformed and the mesh size is scaled, while
        /// Unity's renderer bounds enclose the rotated box.
        /// </summary>
        public Bounds bounds
        {
            get { var m = DrawnMesh; var l = m ? m.bounds : default; return new Bounds(transform.TransformPoint(l.center), Vector3.Scale(l.size, transform.lossyScale)); }
        }
    }

    public class MeshRenderer : Renderer { internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh; }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Mesh : Object
    {
        List<Vector3> verts = new();
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToList();
        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            var (min, max) = (verts.Aggregate(Vector3.Min), verts.Aggregate(Vector3.Max));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        // Only the bounds are read back from a mesh; what only the drawing would use is not kept.
        public void SetNormals(List<Vector3> inNormals) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateNormals() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new();
        public Material(Shader shader) { }
        public Material(Material source) { m_name = source.m_name; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
    }

    /// Draws nothing here.
    public class Shader : Object { }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] png;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);
        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite" };
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data to be filled");
            png = null;
        }
        public void Apply() { }
        internal void Resize(int w, int h) { width = w; height = h; png = null; }
    }

    public class Sprite : Object { public Texture2D texture { get; set; } }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data is not { Length: >= 24 } || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize(data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            tex.png = data;
            return true;
        }

        /// <summary>
        /// Returns only the bytes last given to LoadImage, or null once pixels are set or the size
        /// changes, while Unity encodes the texture's current pixels.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.png;

        internal static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1; }
            return ~crc;
        }
    }

    /// <summary>
    /// Writes no file, while Unity saves a PNG of the screen.
    /// </summary>
    public static class ScreenCapture { public static void CaptureScreenshot(string filename) { } }
}
