// Stand-in for Unity's graphics (textures, materials, shader globals, Graphics.Blit, skybox,
// renderers, sprites): nothing is drawn; each target remembers what it was last given, so the host
// can read what the screen shows.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height)
        {
        }
    }

    public class RenderTexture : Texture
    {
        private bool m_created;

        /// <summary>
        /// The depth argument is ignored, where Unity uses it to set the depth buffer's bit count.
        /// </summary>
        public RenderTexture(int width, int height, int depth) : base(width, height)
        {
        }

        /// <summary>What the last Blit drew into this texture, and with which _ScaleOffset.</summary>
        public Texture shownTexture { get; internal set; }
        public Vector4 shownScaleOffset { get; internal set; }

        public bool IsCreated()
        {
            return m_created;
        }

        /// <summary>
        /// Only sets a flag, where Unity's Create makes the texture on the GPU.
        /// </summary>
        public bool Create()
        {
            m_created = true;
            return true;
        }

        public void Release()
        {
            m_created = false;
            shownTexture = null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        private T Get<T>(string name)
        {
            return properties.TryGetValue(name, out var value) ? (T)value : default;
        }

        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetInteger(string name, int value) => properties[name] = value;
        public int GetInteger(string name) => Get<int>(name);
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetMatrix(string name, Matrix4x4 value) => properties[name] = value;
        public Matrix4x4 GetMatrix(string name) => Get<Matrix4x4>(name);
    }

    public static class Shader
    {
        private static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static Texture GetGlobalTexture(string name) => globals.TryGetValue(name, out var v) ? (Texture)v : null;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals[name] = value;
        public static Matrix4x4 GetGlobalMatrix(string name) => globals.TryGetValue(name, out var v) ? (Matrix4x4)v : default;
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing is drawn: the destination only records the source and the material's
        /// _ScaleOffset, where Unity renders the source into it through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            dest.shownTexture = source;
            dest.shownScaleOffset = mat.GetVector("_ScaleOffset");
        }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class Sprite : Object
    {
    }
}
