/*
 * Tracks how many stacks of each perk the run holds. A perk counts as taken once it has a
 * dictionary entry, so GetActivePerkCount is the number of distinct perks. AddStack is the only
 * writer and clamps at the configured cap.
 */
using System.Collections.Generic;
using UnityEngine;

public enum PerkType
{
    Might,
    Haste
}

// Perks held this run, each with its stacks.
public class PerkManager : MonoBehaviour
{
    public static PerkManager Instance { get; private set; }

    private readonly Dictionary<PerkType, int> stacks = new Dictionary<PerkType, int>();

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public int GetStacks(PerkType type)
    {
        return stacks.TryGetValue(type, out int n) ? n : 0;
    }

    public int GetActivePerkCount()
    {
        return stacks.Count;
    }

    // Stacks stop at maxPerkStacks, 10 without config.
    public void AddStack(PerkType type)
    {
        var config = GameBalanceConfig.Instance;
        int maxStacks = config != null ? config.maxPerkStacks : 10;
        // The first call creates the entry at 1; at the cap Min leaves it unchanged, e.g. 10 stays
        // 10 with no config.
        stacks[type] = Mathf.Min(GetStacks(type) + 1, maxStacks);
    }

    public static Sprite GetPerkIcon(PerkType type)
    {
        // Loads by enum name, e.g. PerkIcons/Haste, and gives null when no such sprite exists.
        return Resources.Load<Sprite>("PerkIcons/" + type);
    }
}
