using System.Collections.Generic;
using UnityEngine;

// Shared look of the game's UI: fonts, colours and the card sprites.
public static class UITheme
{
    public static readonly Color BgCard = new Color(0.07f, 0.07f, 0.1f, 0.98f);
    public static readonly Color TextPrimary = new Color(0.96f, 0.95f, 0.9f);
    public static readonly Color TextSecondary = new Color(0.7f, 0.72f, 0.78f);

    private static Font font;
    private static readonly Dictionary<int, Sprite> roundedRects = new Dictionary<int, Sprite>();
    private static readonly Dictionary<int, Sprite> softShadows = new Dictionary<int, Sprite>();

    public static Font GetFont()
    {
        if (font == null)
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        return font;
    }

    public static Font GetDisplayFont()
    {
        return GetFont();
    }

    public static Sprite GetRoundedRect(int radius)
    {
        return GetBlankSprite(roundedRects, radius);
    }

    public static Sprite GetSoftShadow(int radius)
    {
        return GetBlankSprite(softShadows, radius);
    }

    // The art for these sprites is not part of the scripts: each is a blank placeholder of the
    // asked size, made once.
    private static Sprite GetBlankSprite(Dictionary<int, Sprite> cache, int radius)
    {
        if (!cache.TryGetValue(radius, out Sprite sprite))
        {
            int size = radius * 2;
            sprite = Sprite.Create(new Texture2D(size, size), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            cache[radius] = sprite;
        }
        return sprite;
    }
}
