using UnityEngine;

public enum LevelUpChoiceType
{
    NewSkill,
    LevelUpExisting,
    Skip
}

// One card of the level-up screen, as AttackSlotManager rolls it.
public class LevelUpChoice
{
    public LevelUpChoiceType choiceType;
    public string displayName;
    public string description;
    public string statsPreview;
    public Color color;
    public bool isPerk;
    public PerkType perkType;
    public bool isWeaponSwap;
    public AttackType attackType;
    // The attack slot the choice lands in or upgrades; -1 for perks and skips.
    public int slotIndex = -1;
}
