using UnityEngine;

// Rarity of a card from the level it brings: the lower third of the way to max is COMMON, the
// middle third RARE, the rest EPIC, and max itself RELIC (Lv 2 / 5 reads RARE, Lv 4 / 5 EPIC).
public static class CardRarity
{
    public struct Tier
    {
        public Color color;
        public Color glow;
        public bool isMax;
        public string name;
    }

    public static Tier Get(int level, int maxLevel)
    {
        if (level >= maxLevel)
            return new Tier { color = new Color(1f, 0.78f, 0.25f), glow = new Color(1f, 0.92f, 0.55f), isMax = true, name = "RELIC" };
        if (level * 3 < maxLevel)
            return new Tier { color = new Color(0.75f, 0.77f, 0.82f), glow = new Color(0.9f, 0.92f, 0.96f), name = "COMMON" };
        if (level * 3 < maxLevel * 2)
            return new Tier { color = new Color(0.3f, 0.6f, 1f), glow = new Color(0.55f, 0.78f, 1f), name = "RARE" };
        return new Tier { color = new Color(0.7f, 0.35f, 1f), glow = new Color(0.85f, 0.6f, 1f), name = "EPIC" };
    }
}
