// Stand-in for the Unity engine: textures, sprites, fonts, sounds and the resource loader. No asset
// files ship with the scripts, so a builtin font or a missing piece of art is a blank placeholder.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Clamp }

    public class Texture2D : Object
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            pixels = new Color[width * height];
        }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        // Unity uploads the pixels to the GPU here; there is no GPU.
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Font : Object { }

    public class AudioClip : Object { }

    // The sound device: it plays nothing, and keeps the last clip so a run can show it.
    public class AudioSource : Component
    {
        public AudioClip lastClip { get; private set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            lastClip = clip;
        }
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };

        public static T Load<T>(string path) where T : Object, new() => new T { name = path };
    }
}
