/*
 * Keeps the run's attacks by slot index, rolls up to three level-up cards from what is still open,
 * and applies the card picked. A roll draws on both enums, PerkManager's stacks and
 * GameBalanceConfig's perk cap, draws without repeats through UnityEngine.Random and hands the
 * list to OnLevelUpChoicesReady listeners. ApplyChoice later takes one of those cards back and
 * either adds a perk stack or creates or levels a BaseAttack component on this GameObject. Only
 * slots below activeAttackSlots count anywhere, so lowering it hides attacks stored in higher
 * slots without removing them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// The run's attack slots and perk slots; rolls the level-up choices and applies the one picked.
public class AttackSlotManager : MonoBehaviour
{
    public static AttackSlotManager Instance { get; private set; }

    /// <summary>
    /// Raised once per roll with one to three choices, never an empty list; with no listener the
    /// roll still counts a stat point but the cards are lost.
    /// </summary>
    public event Action<List<LevelUpChoice>> OnLevelUpChoicesReady;

    /// <summary>
    /// Slots 0 to n-1 are in use; an attack stored at a higher index stays in the dictionary, but
    /// GetAttackInSlot returns null for it.
    /// </summary>
    public int activeAttackSlots = 2;
    /// <summary>
    /// Caps distinct perk types, not stacks; it is compared with PerkManager.GetActivePerkCount.
    /// </summary>
    public int activePerkSlots = 2;

    private readonly Dictionary<int, BaseAttack> attacksBySlot = new Dictionary<int, BaseAttack>();
    private int pendingStatPoints;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public int GetActiveAttackSlots()
    {
        return activeAttackSlots;
    }

    public int GetActivePerkSlots()
    {
        return activePerkSlots;
    }

    public BaseAttack GetAttackInSlot(int slot)
    {
        // An out-of-range slot gives null just like an empty one, so callers cannot tell the two
        // apart.
        if (slot < 0 || slot >= activeAttackSlots) return null;
        return attacksBySlot.TryGetValue(slot, out BaseAttack attack) ? attack : null;
    }

    // One point per level-up rolled.
    public int GetPendingStatPoints()
    {
        return pendingStatPoints;
    }

    /// <summary>
    /// The pool: a new attack for each type not slotted while a slot is free, an upgrade for each
    /// slotted attack below MAX_LEVEL, a new perk for each type not held while a perk slot is free,
    /// a stack for each held perk below the cap. Up to three of them at random, or one Skip card
    /// when the pool is empty.
    /// </summary>
    public void RollLevelUpChoices()
    {
        // Counted before the pool is built, so even a Skip roll adds a point; nothing in this
        // class lowers it.
        pendingStatPoints++;
        var pool = new List<LevelUpChoice>();

        // Lowest empty active slot, or -1 when all are full; every new-attack card of one roll
        // targets this same slot, e.g. both slots empty gives FireProjectile and IceArc cards both
        // saying attack slot 1.
        int freeSlot = -1;
        for (int s = 0; s < activeAttackSlots && freeSlot < 0; s++)
        {
            if (GetAttackInSlot(s) == null) freeSlot = s;
        }
        foreach (AttackType type in Enum.GetValues(typeof(AttackType)))
        {
            // A slotted attack gets an upgrade card for its level + 1 and nothing at MAX_LEVEL,
            // e.g. IceArc at Lv3 gives a card reading Lv4/5 | LEVEL UP.
            int slot = FindSlotOf(type);
            if (slot < 0 && freeSlot >= 0)
                pool.Add(MakeAttackChoice(type, freeSlot, 1));
            else if (slot >= 0 && GetAttackInSlot(slot).level < BaseAttack.MAX_LEVEL)
                pool.Add(MakeAttackChoice(type, slot, GetAttackInSlot(slot).level + 1));
        }

        var perks = PerkManager.Instance;
        if (perks != null)
        {
            var config = GameBalanceConfig.Instance;
            int maxStacks = config != null ? config.maxPerkStacks : 10;
            // New perks are offered only while fewer distinct perks are held than activePerkSlots;
            // stacks on held perks stay on offer below the cap even when the slots are full.
            bool perkSlotFree = perks.GetActivePerkCount() < activePerkSlots;
            foreach (PerkType type in Enum.GetValues(typeof(PerkType)))
            {
                int stacks = perks.GetStacks(type);
                if ((stacks == 0 && perkSlotFree) || (stacks > 0 && stacks < maxStacks))
                    pool.Add(MakePerkChoice(type, stacks + 1, maxStacks));
            }
        }

        var choices = new List<LevelUpChoice>();
        while (pool.Count > 0 && choices.Count < 3)
        {
            // Range(int, int) excludes its upper bound, so pick is always a valid index, and
            // removing it keeps any card from appearing twice.
            int pick = UnityEngine.Random.Range(0, pool.Count);
            choices.Add(pool[pick]);
            pool.RemoveAt(pick);
        }
        if (choices.Count == 0)
        {
            choices.Add(new LevelUpChoice
            {
                choiceType = LevelUpChoiceType.Skip,
                displayName = "Fully Equipped",
                description = "Every attack and perk is at its cap.",
                statsPreview = "",
                color = new Color(0.42f, 0.44f, 0.52f)
            });
        }
        OnLevelUpChoicesReady?.Invoke(choices);
    }

    public void ApplyChoice(LevelUpChoice choice)
    {
        // Skip does nothing. A perk card adds one stack, and PerkManager.AddStack applies the cap
        // itself, so the level on the card is not used.
        if (choice.choiceType == LevelUpChoiceType.Skip) return;
        if (choice.isPerk)
        {
            if (PerkManager.Instance != null)
                PerkManager.Instance.AddStack(choice.perkType);
            return;
        }
        BaseAttack attack = GetAttackInSlot(choice.slotIndex);
        // A NewSkill card only acts while its slot is still empty; a LevelUpExisting card goes by
        // slotIndex alone and clamps at MAX_LEVEL.
        if (choice.choiceType == LevelUpChoiceType.NewSkill && attack == null)
        {
            attack = gameObject.AddComponent<BaseAttack>();
            attack.attackType = choice.attackType;
            attacksBySlot[choice.slotIndex] = attack;
        }
        else if (choice.choiceType == LevelUpChoiceType.LevelUpExisting && attack != null)
        {
            attack.level = Mathf.Min(attack.level + 1, BaseAttack.MAX_LEVEL);
        }
    }

    private int FindSlotOf(AttackType type)
    {
        for (int s = 0; s < activeAttackSlots; s++)
        {
            BaseAttack attack = GetAttackInSlot(s);
            if (attack != null && attack.attackType == type) return s;
        }
        return -1;
    }

    private LevelUpChoice MakeAttackChoice(AttackType type, int slot, int newLevel)
    {
        LevelUpChoice choice = MakeChoice(type.ToString(), newLevel, BaseAttack.MAX_LEVEL,
            newLevel == 1 ? $"Adds {type} to attack slot {slot + 1}." : $"{type} hits harder.");
        choice.attackType = type;
        choice.slotIndex = slot;
        return choice;
    }

    private LevelUpChoice MakePerkChoice(PerkType type, int newStacks, int maxStacks)
    {
        LevelUpChoice choice = MakeChoice(type.ToString(), newStacks, maxStacks,
            newStacks == 1 ? $"Takes up the {type} perk." : $"One more stack of {type}.");
        choice.isPerk = true;
        choice.perkType = type;
        return choice;
    }

    private LevelUpChoice MakeChoice(string name, int newLevel, int maxLevel, string description)
    {
        // Level 1 makes a NewSkill card, any other level a LevelUpExisting one, e.g. a second
        // Might stack with cap 10 previews Lv2/10 | LEVEL UP.
        bool isNew = newLevel == 1;
        return new LevelUpChoice
        {
            choiceType = isNew ? LevelUpChoiceType.NewSkill : LevelUpChoiceType.LevelUpExisting,
            displayName = name,
            description = description,
            statsPreview = $"Lv{newLevel}/{maxLevel} | " + (isNew ? "NEW" : "LEVEL UP"),
            color = CardRarity.Get(newLevel, maxLevel).color
        };
    }
}
