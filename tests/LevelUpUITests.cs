/*
 * Exercises LevelUpUI in the running scene. A level-up from ExperienceSystem makes
 * AttackSlotManager roll choices, which are captured in rolled and shown as cards. Held keyboard,
 * gamepad or mouse input then picks a card, or skips, after a timed hold. The tests advance time
 * with Run and read the built screen back by object name and text. This pins down the hold
 * lengths, the card labels and pips, the pause of time and cursor while open, and how queued
 * level-ups reopen the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

public class LevelUpUITests : SceneTest
{
    /// <summary>
    /// Set by the constructor's handler on every roll, so tests can compare the cards with what was
    /// offered.
    /// </summary>
    private List<LevelUpChoice> rolled;

    public LevelUpUITests()
    {
        AttackSlotManager.Instance.OnLevelUpChoicesReady += choices => rolled = choices;
    }

    /// <summary>
    /// The panel counts as open when an object named LevelUpPanel can be found; SkipShown works the
    /// same way for the skip button.
    /// </summary>
    private static bool Showing => GameObject.Find("LevelUpPanel") != null;

    private static bool SkipShown => GameObject.Find("SkipButton") != null;

    /// <summary>
    /// Gives every active attack slot a skill and stacks the two perks, which the tests use to make
    /// the skip button appear.
    /// </summary>
    private static void FillEverySlot()
    {
        var slots = AttackSlotManager.Instance;
        for (int s = 0; s < slots.GetActiveAttackSlots(); s++)
            slots.ApplyChoice(new LevelUpChoice { choiceType = LevelUpChoiceType.NewSkill, slotIndex = s });
        PerkManager.Instance.AddStack(PerkType.Might);
        PerkManager.Instance.AddStack(PerkType.Haste);
    }

    /// <summary>
    /// Counts the active children of the card whose names start with Seg, that is, the lit level
    /// pips.
    /// </summary>
    private static int ActivePips(int card)
    {
        Transform t = GameObject.Find($"Card_{card}").transform;
        int active = 0;
        for (int i = 0; i < t.childCount; i++)
            if (t.GetChild(i).name.StartsWith("Seg") && t.GetChild(i).gameObject.activeSelf) active++;
        return active;
    }

    /// <summary>
    /// Builds a LevelUpExisting IceArc choice for the given slot, carrying the title and stats text
    /// the card is expected to clean.
    /// </summary>
    private static LevelUpChoice Upgrade(string title, string stats, int slot) => new LevelUpChoice
    {
        choiceType = LevelUpChoiceType.LevelUpExisting, displayName = title, statsPreview = stats,
        attackType = AttackType.IceArc, slotIndex = slot
    };

    [Fact]
    public void StartUpBuildsTheHiddenScreenOnItsCanvasAndSubscribes()
    {
        Assert.False(Showing);
        Assert.Equal(100, GameObject.Find("LevelUpUI").GetComponent<Canvas>().sortingOrder);
        Assert.NotNull(Object.FindFirstObjectByType<EventSystem>());
        var first = LevelUpUI.Instance;
        new GameObject("Second").AddComponent<LevelUpUI>();
        Assert.Same(first, LevelUpUI.Instance);

        ExperienceSystem.Instance.AddXPDirect(100);
        Assert.True(Showing);
    }

    [Fact]
    public void ScreenSubscribesLateWhenTheSlotManagerComesAfterIt()
    {
        // The UI is built and stepped one frame before AttackSlotManager exists; after two more
        // frames a roll still opens it, so the subscription is made late and not only at start-up.
        EngineLoop.Reset();
        new GameObject("LevelUpUI").AddComponent<LevelUpUI>();
        EngineLoop.Step(Program.Frame);
        new GameObject("Managers").AddComponent<AttackSlotManager>();
        Run(2 * Program.Frame);
        AttackSlotManager.Instance.RollLevelUpChoices();
        Assert.True(Showing);
    }

    [Fact]
    public void ShowingChoicesFillsTheCardsPausesAndFreesTheCursor()
    {
        // New perks are labelled out of 10 levels and new attacks out of 5; no skip button shows
        // while slots are free, and opening pauses time, zeroes move input, and unlocks and shows
        // the cursor.
        UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        PlayerController3D.Instance.moveInput = Vector2.one;
        ExperienceSystem.Instance.AddXPDirect(100);

        Assert.Equal("LEVEL 2!", Program.ScreenText("Title"));
        Assert.Equal("+1 Stat Point", Program.ScreenText("StatPoints"));
        Assert.Equal(3, rolled.Count);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(rolled[i].displayName, Program.ScreenText("CardTitle", i));
            string kind = rolled[i].isPerk ? "◆ NEW PERK" : "★ NEW ATTACK";
            Assert.Equal(kind, Program.ScreenText("Type", i));
            Assert.Equal($"Lv 1 / {(rolled[i].isPerk ? 10 : 5)}   ·   COMMON", Program.ScreenText("RarityLabel", i));
        }
        Assert.False(SkipShown);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(Vector2.zero, PlayerController3D.Instance.moveInput);
        Assert.True(UnityEngine.Cursor.visible);
        Assert.Equal(CursorLockMode.None, UnityEngine.Cursor.lockState);
        Assert.Equal("SFX/LevelUp", LastSound());
    }

    [Fact]
    public void CardsCleanTheirTextAndShowLevelRarityAndPips()
    {
        // With IceArc at level 1 and Might at 3 stacks, card 0 drops the arrow part of the title
        // and the leading level field of the stats, and shows the attack name split and
        // upper-cased. Pips light up to the cap, 5 for the attack and 10 for the perk, whatever
        // the current level, and the skip card has no rarity and no pips.
        AttackSlotManager.Instance.ApplyChoice(new LevelUpChoice { choiceType = LevelUpChoiceType.NewSkill, attackType = AttackType.IceArc, slotIndex = 0 });
        for (int i = 0; i < 3; i++) PerkManager.Instance.AddStack(PerkType.Might);
        LevelUpUI.Instance.ShowChoices(new List<LevelUpChoice>
        {
            Upgrade("IceArc → Lv 2", "Lv2/10 | NEW | Dmg 25", 0),
            new LevelUpChoice { choiceType = LevelUpChoiceType.LevelUpExisting, isPerk = true, perkType = PerkType.Might, displayName = "Might" },
            new LevelUpChoice { choiceType = LevelUpChoiceType.Skip, displayName = "Fully Equipped" },
        });

        Assert.Equal("IceArc", Program.ScreenText("CardTitle", 0));
        Assert.Equal("NEW | Dmg 25", Program.ScreenText("CardStats", 0));
        Assert.Equal("ICE ARC", Program.ScreenText("CardSubtitle", 0));
        Assert.Equal("Lv 1 → 2   ·   RARE", Program.ScreenText("RarityLabel", 0));
        Assert.Equal(5, ActivePips(0));
        Assert.Equal("▲ STACK PERK", Program.ScreenText("Type", 1));
        Assert.Equal("Lv 3 → 4   ·   RARE", Program.ScreenText("RarityLabel", 1));
        Assert.Equal(10, ActivePips(1));
        Assert.Equal("— NO ROLL —", Program.ScreenText("Type", 2));
        Assert.Equal("", Program.ScreenText("RarityLabel", 2));
        Assert.Equal(0, ActivePips(2));
    }

    [Fact]
    public void NullOrEmptyChoicesLeaveTheScreenClosed()
    {
        // Null and empty lists leave the panel closed and time running.
        LevelUpUI.Instance.ShowChoices(null);
        LevelUpUI.Instance.ShowChoices(new List<LevelUpChoice>());
        Assert.False(Showing);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void HoldingKeyOneForOneAndAHalfSecondsPicksTheFirstCard()
    {
        ExperienceSystem.Instance.AddXPDirect(100);
        LevelUpChoice first = rolled[0];
        // A 1.4 s hold is not enough and 1.55 s is, so the pick fires in between; each pick also
        // adds one FavorXP.
        Keyboard.current.digit1Key.isPressed = true;
        Run(1.4f);
        Assert.True(Showing);
        Run(0.15f);

        Assert.False(Showing);
        if (first.isPerk) Assert.Equal(1, PerkManager.Instance.GetStacks(first.perkType));
        else Assert.Equal(first.attackType, AttackSlotManager.Instance.GetAttackInSlot(first.slotIndex).attackType);
        Assert.Equal(1, PlayerStats.Instance.FavorXP);
        Assert.Equal("SFX/UIConfirm", LastSound());
    }

    [Fact]
    public void GamepadAndMouseHoldsPickTheirCardAndUpgradesLevelUp()
    {
        // activePerkSlots is 0 so the second card's attackType can be checked; left shoulder with
        // south held picks that card.
        AttackSlotManager.Instance.activePerkSlots = 0;
        ExperienceSystem.Instance.AddXPDirect(100);
        Gamepad.current.leftShoulder.isPressed = true;
        Gamepad.current.buttonSouth.isPressed = true;
        LevelUpChoice second = rolled[1];
        Run(1.55f);
        Assert.Equal(second.attackType, AttackSlotManager.Instance.GetAttackInSlot(0).attackType);
        Gamepad.current.leftShoulder.isPressed = false;
        Gamepad.current.buttonSouth.isPressed = false;

        AttackSlotManager.Instance.ApplyChoice(new LevelUpChoice { choiceType = LevelUpChoiceType.NewSkill, attackType = AttackType.IceArc, slotIndex = 1 });
        LevelUpUI.Instance.ShowChoices(new List<LevelUpChoice> { Upgrade("A", "", 0), Upgrade("IceArc", "", 1) });
        // The point (960, 486), origin bottom left on the 1920 x 1080 screen, lands on the second
        // card, whose IceArc in slot 1 rises to level 2.
        Mouse.current.position.value = new Vector2(960f, 486f);
        Mouse.current.leftButton.isPressed = true;
        Run(1.55f);
        Assert.False(Showing);
        Assert.Equal(2, AttackSlotManager.Instance.GetAttackInSlot(1).level);
    }

    [Fact]
    public void HoldsCountOnlyOnAShownCardAndRestartWhenTheCardChanges()
    {
        // Key 3 has no card, so holding it does nothing; switching from key 1 to key 2 after 1 s
        // restarts the timer, and the panel closes only once key 2 has been held for 1.55 s.
        LevelUpUI.Instance.ShowChoices(new List<LevelUpChoice> { Upgrade("A", "", 0), Upgrade("B", "", 1) });
        Keyboard.current.digit3Key.isPressed = true;
        Run(2f);
        Assert.True(Showing);
        Keyboard.current.digit3Key.isPressed = false;
        Keyboard.current.digit1Key.isPressed = true;
        Run(1f);
        Keyboard.current.digit1Key.isPressed = false;
        Keyboard.current.digit2Key.isPressed = true;
        Run(1f);
        Assert.True(Showing);
        Run(0.55f);
        Assert.False(Showing);
    }

    [Fact]
    public void HoldingShiftSWithEverySlotFilledSkipsForBonusXPThatQueuesTheNextLevel()
    {
        var xp = ExperienceSystem.Instance;
        KeyControl[] keys = { Keyboard.current.digit1Key, Keyboard.current.digit2Key, Keyboard.current.digit3Key };
        // At most ten times, levels up and picks the NewSkill card (or the first card) until every
        // slot is full and the skip button shows.
        for (int i = 0; i < 10; i++)
        {
            xp.AddXPDirect(xp.XPRequiredForNextLevel);
            if (SkipShown) break;
            KeyControl key = keys[System.Math.Max(0, rolled.FindIndex(c => c.choiceType == LevelUpChoiceType.NewSkill))];
            key.isPressed = true;
            Run(1.55f);
            key.isPressed = false;
        }
        Assert.True(SkipShown);
        int level = xp.CurrentLevel;
        // Ninety percent of the next level is banked so the skip's bonus XP completes it: after
        // 1.55 s of Shift+S the title moves to the next level and time stays paused. Picks at
        // levels 2 to level − 1 gave level − 2 FavorXP, so the skip adds one more.
        xp.AddXPDirect(xp.XPRequiredForNextLevel * 9 / 10);
        Keyboard.current.leftShiftKey.isPressed = true;
        Keyboard.current.sKey.isPressed = true;
        Run(1.4f);
        Assert.Equal($"LEVEL {level}!", Program.ScreenText("Title"));
        Run(0.15f);
        Assert.Equal($"LEVEL {level + 1}!", Program.ScreenText("Title"));
        Assert.Equal(level - 1, PlayerStats.Instance.FavorXP);
        Assert.Equal(0f, Time.timeScale);
    }

    [Fact]
    public void SkipShortcutsNeedTheSkipButtonAndAMouseSkipTakesThreeSeconds()
    {
        // Both shoulders are a skip shortcut, which does nothing while the skip button is hidden.
        ExperienceSystem.Instance.AddXPDirect(100);
        Gamepad.current.leftShoulder.isPressed = true;
        Gamepad.current.rightShoulder.isPressed = true;
        Run(2f);
        Assert.True(Showing);
        LevelUpUI.Instance.Hide();
        Gamepad.current.leftShoulder.isPressed = false;
        Gamepad.current.rightShoulder.isPressed = false;

        // With every slot filled, the mouse held at (960, 97) leaves the panel open at 2.5 s and
        // closes it by 3.05 s.
        FillEverySlot();
        ExperienceSystem.Instance.AddXPDirect(200);
        Mouse.current.position.value = new Vector2(960f, 97f);
        Mouse.current.leftButton.isPressed = true;
        Run(2.5f);
        Assert.True(Showing);
        Run(0.55f);
        Assert.False(Showing);
    }

    [Fact]
    public void HideChainsThePendingLevelUpThenEndsThePause()
    {
        // 300 XP opens at LEVEL 3 with one level-up queued; the first Hide reopens the panel,
        // still paused and showing 2 stat points, and only the second Hide resumes time.
        ExperienceSystem.Instance.AddXPDirect(300);
        Assert.Equal("LEVEL 3!", Program.ScreenText("Title"));
        Assert.Equal(1, ExperienceSystem.Instance.PendingLevelUps);

        LevelUpUI.Instance.Hide();
        Assert.True(Showing);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal("+2 Stat Points", Program.ScreenText("StatPoints"));

        LevelUpUI.Instance.Hide();
        Assert.False(Showing);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void RollOffersASingleSkipCardWhenEverythingIsAtItsCap()
    {
        // Both attacks at MAX_LEVEL and both perks stacked past their cap of 10 leave nothing to
        // offer, so the roll is a single Skip card, and taking it changes no level.
        FillEverySlot();
        AttackSlotManager.Instance.GetAttackInSlot(0).level = BaseAttack.MAX_LEVEL;
        AttackSlotManager.Instance.GetAttackInSlot(1).level = BaseAttack.MAX_LEVEL;
        for (int i = 0; i < 12; i++) PerkManager.Instance.AddStack(PerkType.Haste);
        for (int i = 0; i < 12; i++) PerkManager.Instance.AddStack(PerkType.Might);
        Assert.Equal(10, PerkManager.Instance.GetStacks(PerkType.Might));

        ExperienceSystem.Instance.AddXPDirect(100);
        Assert.Equal(LevelUpChoiceType.Skip, Assert.Single(rolled).choiceType);
        Keyboard.current.digit1Key.isPressed = true;
        Run(1.55f);
        Assert.False(Showing);
        Assert.Equal(BaseAttack.MAX_LEVEL, AttackSlotManager.Instance.GetAttackInSlot(0).level);
    }
}
