/*
 * Builds a scene of plain GameObjects holding the game's managers, the player, the tree, the
 * inventory and the level-up screen, then drives one scripted run through EngineLoop and prints
 * what each step gave. Main seeds UnityEngine.Random so the rolled cards repeat from run to run.
 * It steps one frame so every Start runs, then walks the inventory through pickups, a potion use,
 * an extract, a credited level, and a sign-in, sign-out and restore of the server bag copy. Last
 * it feeds 100 XP, catches the rolled choices through AttackSlotManager's event, holds key 1 until
 * the level-up panel is gone and reports what the pick changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// The host's part: Unity would load the scene and run the player loop. This builds the scene's
// objects, steps the loop and plays one short run, printing what each step gave.
public static class Program
{
    /// <summary>
    /// One 60 fps frame in seconds, handed to every EngineLoop.Step; frame counts turn into seconds
    /// with it, e.g. 30 frames * Frame = 0.50 s.
    /// </summary>
    public const float Frame = 1f / 60f;

    // What the scene holds: the managers, the player, the tree, the inventory and the level-up screen.
    public static void LoadScene()
    {
        // AddComponent runs each Awake at once, so each manager's Instance is set as its line
        // runs, in this order; Start waits for the first EngineLoop.Step, when all of them exist.
        var managers = new GameObject("Managers");
        managers.AddComponent<GameBalanceConfig>();
        managers.AddComponent<MetaProgression>();
        managers.AddComponent<WaveManager>();
        managers.AddComponent<ResourceManager>();
        managers.AddComponent<RunLedger>();
        managers.AddComponent<SFXManager>();
        managers.AddComponent<WalletManager>();
        managers.AddComponent<GameInputManager>();
        managers.AddComponent<PauseManager>();
        managers.AddComponent<PlayerStats>();
        managers.AddComponent<PerkManager>();
        managers.AddComponent<ExperienceSystem>();
        managers.AddComponent<AttackSlotManager>();

        var player = new GameObject("Player");
        player.AddComponent<PlayerHealth>();
        player.AddComponent<PlayerController3D>();
        new GameObject("Tree").AddComponent<TreeHealth>();
        new GameObject("InventoryManager").AddComponent<InventoryManager>();
        new GameObject("LevelUpUI").AddComponent<LevelUpUI>();
    }

    // A label of the open level-up screen: one of card 0-2's, or with no card the panel's own.
    public static string ScreenText(string label, int card = -1)
    {
        // GameObject.Find sees only active objects with the exact name, so a closed panel or a
        // card outside Card_0 to Card_2 gives null and .transform throws; only direct children are
        // searched and the first match wins.
        Transform parent = GameObject.Find(card < 0 ? "LevelUpPanel" : $"Card_{card}").transform;
        for (int i = 0; i < parent.childCount; i++)
        {
            if (parent.GetChild(i).name == label)
                return parent.GetChild(i).GetComponent<Text>().text;
        }
        return null;
    }

    public static void Main()
    {
        UnityEngine.Random.InitState(7);
        LoadScene();
        EngineLoop.Step(Frame);
        var inventory = InventoryManager.Instance;
        const ShopItemType potion = ShopItemType.HealthPotion;
        Console.WriteLine($"Equipped bag: {inventory.GetBagSlot()}, {inventory.GetMaxBagSlots()} slot of up to {inventory.GetMaxStackPerSlot()}");

        var pickups = new List<string>();
        for (int i = 0; i < 7; i++)
            pickups.Add(inventory.TryPickupItem(potion).ToString());
        Console.WriteLine($"Picked up 7 potions: {string.Join(", ", pickups)}");
        // Bag slots are 0-based in the calls and 1-based in the printed text.
        Console.WriteLine($"  bag slot 1 holds {inventory.GetBagSlotCount(0)}, overflow holds {inventory.GetPendingOverflowCount(potion)}");

        // Health is set straight to 30 so the printed value shows exactly what UseBagItem(0)
        // changed.
        PlayerHealth.Local.currentHealth = 30f;
        bool used = inventory.UseBagItem(0);
        Console.WriteLine($"Used a potion from bag slot 1 on the hurt player: {used}, health 30 -> {PlayerHealth.Local.currentHealth}, slot holds {inventory.GetBagSlotCount(0)}");

        inventory.AddToInventory(potion, 98);
        WaveManager.Instance.CurrentWave = 4;
        inventory.DrainOverflowAtExtract();
        // Entries[0] is the first token drop logged this run; with none logged it throws
        // ArgumentOutOfRangeException.
        var entry = RunLedger.Instance.Entries[0];
        Console.WriteLine($"Extract at wave 4 with 98 potions in the backpack: {inventory.GetInventoryCount(potion) - 98} moved in (cap 99), " +
            $"{entry.amount / 200} sold; cores {PlayerPrefs.GetInt("cores")}; ledger: wave {entry.wave}, {entry.amount}, {entry.source}");

        MetaProgression.Instance.SetCreditedLevel(20);
        Console.WriteLine($"Credited level 20: equipped {inventory.GetBagSlot()} with {inventory.GetMaxBagSlots()} slots; " +
            $"StarterBag in the backpack with its {inventory.GetBagTierSlotCount(ShopItemType.StarterBag, 0)} potions kept in its grid");

        // The sign-in flag is on around the equip and the restore and off around the unequip, so
        // each call runs in the sign-in state its printed label names.
        WalletManager.Instance.IsAuthenticated = true;
        inventory.EquipToBag(1, potion, 5);
        Console.WriteLine($"Signed in, 5 potions into bag slot 2; server copy: {SupabaseClient.ServerBagLayoutJson}");
        WalletManager.Instance.IsAuthenticated = false;
        inventory.UnequipFromBag(1);
        Console.WriteLine($"Signed out, slot 2 emptied into the backpack (not saved): slot holds {inventory.GetBagSlotCount(1)}");
        WalletManager.Instance.IsAuthenticated = true;
        inventory.RestoreBagLayoutFromServer(SupabaseClient.ServerBagLayoutJson);
        Console.WriteLine($"Signed in, restored from the server copy: slot 2 holds {inventory.GetBagSlotCount(1)} {inventory.GetBagSlotType(1)}");

        List<LevelUpChoice> rolled = null;
        // rolled stays null unless the XP triggers a roll, and the loop below would then throw on
        // rolled.Count.
        AttackSlotManager.Instance.OnLevelUpChoicesReady += choices => rolled = choices;
        ExperienceSystem.Instance.AddXPDirect(100);
        EngineLoop.Step(Frame);
        Console.WriteLine($"100 XP: the screen shows {ScreenText("Title")} (time scale {Time.timeScale})");
        for (int i = 0; i < rolled.Count; i++)
            Console.WriteLine($"  card {i + 1}: {ScreenText("CardTitle", i)} | {ScreenText("Type", i)} | {ScreenText("RarityLabel", i)}");

        // The key stays held across frames until LevelUpPanel can no longer be found (destroyed or
        // inactive) or 600 frames (10 s) pass, and is released afterwards so later reads don't see
        // it held.
        Keyboard.current.digit1Key.isPressed = true;
        int frames = 0;
        while (GameObject.Find("LevelUpPanel") != null && frames < 600)
        {
            EngineLoop.Step(Frame);
            frames++;
        }
        Keyboard.current.digit1Key.isPressed = false;
        LevelUpChoice picked = rolled[0];
        string change = picked.isPerk
            ? $"{picked.perkType} now has {PerkManager.Instance.GetStacks(picked.perkType)} stack"
            : $"attack slot {picked.slotIndex + 1} now holds {AttackSlotManager.Instance.GetAttackInSlot(picked.slotIndex).attackType} at Lv {AttackSlotManager.Instance.GetAttackInSlot(picked.slotIndex).level}";
        Console.WriteLine($"Held key 1 for {frames} frames ({frames * Frame:F2} s): {change}; screen closed, time scale {Time.timeScale}");
    }
}
