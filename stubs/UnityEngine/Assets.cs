// Stand-in for the Unity engine: textures, sprites, fonts, sounds and the resource loader. No asset
// files ship with the scripts, so a builtin font or a missing piece of art is a blank placeholder.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Clamp }

    // Nothing draws here, so a texture keeps no pixels.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        public void SetPixels(Color[] colors) { }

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
