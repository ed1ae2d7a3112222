/*
 * Drives InventoryManager through the scene that SceneTest provides and pins its rules down by
 * worked example. The examples cover a per-type backpack cap read from
 * GameBalanceConfig.inventoryMaxPerType, bag slots that stack to five, and pickup overflow that
 * waits for extraction. They also cover server syncs that overwrite local counts, quest samples,
 * the pet slot, and bag tiers granted by credited level. Most tests use the shared Inventory and
 * Potion members, while the first resets the engine loop and PlayerPrefs itself and loads the
 * scene twice to exercise start-up. Each expected count is traced from the calls just before it,
 * so changing a cap or a default means rechecking that arithmetic.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class InventoryManagerTests : SceneTest
{
    [Fact]
    public void StartUpKeepsOneInstanceMigratesOldKeysOnceAndReconcilesBags()
    {
        // Reset and DeleteAll come before the seeded keys and LoadScene, so the start-up migration
        // sees only quest_Common and quest_Lifetime: the first is expected to be consumed and the
        // second left as it was.
        EngineLoop.Reset();
        PlayerPrefs.DeleteAll();
        PlayerPrefs.SetInt("quest_Common", 4);
        PlayerPrefs.SetInt("quest_Lifetime", 9);
        Program.LoadScene();
        var first = Inventory;
        // The plain field write leaves the bag at StarterBag until one frame has run, when it
        // becomes BagTier2; SetCreditedLevel below changes the bag at once, 40 giving BagTier3 and
        // later 60 giving BagTier4.
        MetaProgression.Instance.creditedLevel = 20;
        Assert.False(PlayerPrefs.HasKey("quest_Common"));
        Assert.Equal(9, PlayerPrefs.GetInt("quest_Lifetime"));
        Assert.Equal(ShopItemType.StarterBag, first.GetBagSlot());

        EngineLoop.Step(Program.Frame);
        Assert.Equal(ShopItemType.BagTier2, first.GetBagSlot());
        MetaProgression.Instance.SetCreditedLevel(40);
        Assert.Equal(ShopItemType.BagTier3, first.GetBagSlot());

        // A second InventoryManager must neither replace the instance nor stop the first from
        // following level changes, as the BagTier4 check after it shows.
        new GameObject("Second").AddComponent<InventoryManager>();
        Assert.Same(first, Inventory);
        MetaProgression.Instance.SetCreditedLevel(60);
        Assert.Equal(ShopItemType.BagTier4, first.GetBagSlot());

        // The re-seeded old key is migrated again on the next load and yields 2, not 4 + 2, so it
        // is not added to the count migrated earlier.
        PlayerPrefs.SetInt("quest_Common", 2);
        EngineLoop.Reset();
        Program.LoadScene();
        Assert.Equal(2, Inventory.GetQuestSampleCount(QuestSampleType.Common));
    }

    [Fact]
    public void BackpackClampsToTheCapRemovesAllOrNothingAndCountsBagSlots()
    {
        // 98 + 5 clamps to the cap of 99 and still returns true; only an add made at the cap
        // returns false, and asking to remove more than is held takes nothing.
        Assert.True(Inventory.AddToInventory(Potion, 98));
        Assert.True(Inventory.AddToInventory(Potion, 5));
        Assert.Equal(99, Inventory.GetInventoryCount(Potion));
        Assert.False(Inventory.AddToInventory(Potion, 1));
        Assert.False(Inventory.RemoveFromInventory(Potion, 100));
        Assert.Equal(99, Inventory.GetInventoryCount(Potion));

        // Moving 3 into bag slot 0 leaves 96 in the backpack, while GetTotalOwned and the snapshot
        // still count all 99, bag slots included.
        Inventory.EquipToBag(0, Potion, 3);
        Assert.Equal(96, Inventory.GetInventoryCount(Potion));
        Assert.Equal(99, Inventory.GetTotalOwned(Potion));
        Assert.Equal(new Dictionary<ShopItemType, int> { [Potion] = 99 }, Inventory.GetOwnedSnapshot());

        // With the cap lowered to 5, an amount of zero is refused and 9 is accepted but stored as
        // 5.
        GameBalanceConfig.Instance.inventoryMaxPerType = 5;
        Assert.False(Inventory.AddToInventory(ShopItemType.PureWater, 0));
        Assert.True(Inventory.AddToInventory(ShopItemType.PureWater, 9));
        Assert.Equal(5, Inventory.GetInventoryCount(ShopItemType.PureWater));
    }

    [Fact]
    public void OldItemApiAddsCountsAndNeverUsesUpAStatGem()
    {
        // UseItem refuses StatGem and leaves its count; a Potion is used once and the second call
        // fails at zero.
        Inventory.AddItem(ShopItemType.StatGem);
        Inventory.AddItem(Potion);
        Assert.False(Inventory.UseItem(ShopItemType.StatGem));
        Assert.Equal(1, Inventory.GetCount(ShopItemType.StatGem));
        Assert.True(Inventory.UseItem(Potion));
        Assert.False(Inventory.UseItem(Potion));
        Assert.Equal(0, Inventory.GetCount(Potion));
    }

    [Fact]
    public void PickupFillsTheBagThenStagesOverflow()
    {
        // The starter bag's single slot takes five Potions; the sixth reports AutoSold but is only
        // staged as pending overflow, Empty fails outright, and no path touches the backpack.
        for (int i = 0; i < 5; i++)
            Assert.Equal(PickupResult.AddedToBag, Inventory.TryPickupItem(Potion));
        Assert.Equal(PickupResult.AutoSold, Inventory.TryPickupItem(Potion));
        Assert.Equal(PickupResult.Failed, Inventory.TryPickupItem(ShopItemType.Empty));
        Assert.Equal(5, Inventory.GetBagSlotCount(0));
        Assert.Equal(1, Inventory.GetPendingOverflowCount(Potion));
        Assert.Equal(0, Inventory.GetInventoryCount(Potion));
    }

    [Fact]
    public void PickupStacksOnTheTopSlotWithRoomBeforeTakingAnEmptyOne()
    {
        // Level 40 equips BagTier3 with three slots; pickups fill from the highest index down, and
        // the second Potion stacks on slot 2 instead of taking empty slot 0.
        MetaProgression.Instance.SetCreditedLevel(40);
        Inventory.TryPickupItem(Potion);
        Inventory.TryPickupItem(ShopItemType.PureWater);
        Inventory.TryPickupItem(Potion);
        Assert.Equal(Potion, Inventory.GetBagSlotType(2));
        Assert.Equal(2, Inventory.GetBagSlotCount(2));
        Assert.Equal(ShopItemType.PureWater, Inventory.GetBagSlotType(1));
        Assert.Equal(ShopItemType.Empty, Inventory.GetBagSlotType(0));
    }

    [Fact]
    public void ExtractDrainMovesUpToTheCapSellsTheRestAndLogsIt()
    {
        // With 97 in the backpack and the bag filled, all five pickups are staged; the drain moves
        // 2 to reach 99 and sells the other 3 for 600 cores, logged once with wave 6 and source
        // extract_overflow_sell.
        Inventory.AddToInventory(Potion, 97);
        Inventory.FillBagsForTesting();
        for (int i = 0; i < 5; i++) Inventory.TryPickupItem(Potion);
        WaveManager.Instance.CurrentWave = 6;
        int fired = 0;
        Inventory.OnPendingOverflowChanged += () => fired++;

        Inventory.DrainOverflowAtExtract();
        Assert.Equal(99, Inventory.GetInventoryCount(Potion));
        Assert.Equal(600, PlayerPrefs.GetInt("cores"));
        var entry = Assert.Single(RunLedger.Instance.Entries);
        Assert.Equal((6, 600, "extract_overflow_sell"), (entry.wave, entry.amount, entry.source));
        Assert.Equal(0, Inventory.GetPendingOverflowTotal());
        Assert.Equal(1, fired);

        // Draining or clearing with nothing pending raises OnPendingOverflowChanged no more; one
        // staged pickup and its clear each raise it, taking the count from 1 to 3.
        Inventory.DrainOverflowAtExtract();
        Inventory.ClearPendingOverflow();
        Assert.Equal(1, fired);
        Inventory.TryPickupItem(Potion);
        Inventory.ClearPendingOverflow();
        Assert.Equal(3, fired);
        Assert.Empty(Inventory.GetPendingOverflowSnapshot());
    }

    [Fact]
    public void ServerSyncOverwritesCountsAndTenders()
    {
        Inventory.AddToInventory(ShopItemType.StatGem, 3);
        // SyncFromServer replaces the whole backpack: Potion takes 150 even above the cap of 99, a
        // negative count becomes 0, and StatGem, absent from the map, drops to 0.
        Inventory.SyncFromServer(new Dictionary<ShopItemType, int> { [Potion] = 150, [ShopItemType.PureWater] = -2 });
        Assert.Equal(150, Inventory.GetInventoryCount(Potion));
        Assert.Equal(0, Inventory.GetInventoryCount(ShopItemType.PureWater));
        Assert.Equal(0, Inventory.GetInventoryCount(ShopItemType.StatGem));

        // Tender sync rebuilds counts from its entries: the two health_potion tenders sum to 6,
        // the usd bag_tier2 entry leaves both BagTier2 and a usd tender at 0, and the null entry
        // is passed over without failing.
        Inventory.SyncFromServerTender(new[]
        {
            new SupabaseClient.InventoryEntry { item = "health_potion", count = 4, tender = "mc" },
            new SupabaseClient.InventoryEntry { item = "health_potion", count = 2, tender = "cc" },
            new SupabaseClient.InventoryEntry { item = "bag_tier2", count = 1, tender = "usd" },
            new SupabaseClient.InventoryEntry { item = "1", count = 7, tender = "mc" },
            new SupabaseClient.InventoryEntry { item = "stat_gem", count = 5, tender = "cc" },
            null,
        });
        Assert.Equal(4, Inventory.GetTenderCount(Potion, "mc"));
        Assert.Equal(6, Inventory.GetInventoryCount(Potion));
        Assert.Equal(0, Inventory.GetInventoryCount(ShopItemType.BagTier2));
        Assert.Equal(0, Inventory.GetTenderCount(Potion, "usd"));

        // Taking 5 from a tender of 4 stops it at 0, so only the cc tender of 2 remains in the
        // backpack.
        Inventory.AdjustTenderCount(Potion, "mc", -5);
        Assert.Equal(0, Inventory.GetTenderCount(Potion, "mc"));
        Assert.Equal(2, Inventory.GetInventoryCount(Potion));

        // A later tender sync replaces everything, so Potion and StatGem, missing from it, fall to
        // 0.
        Inventory.SyncFromServerTender(new[] { new SupabaseClient.InventoryEntry { item = "pure_water", count = 1, tender = "cc" } });
        Assert.Equal(0, Inventory.GetInventoryCount(Potion));
        Assert.Equal(0, Inventory.GetInventoryCount(ShopItemType.StatGem));
        Assert.Equal(1, Inventory.GetInventoryCount(ShopItemType.PureWater));
    }

    [Fact]
    public void QuestSamplesAddRemoveSaturateAndSkipLifetime()
    {
        // AddQuestSample returns the new total; Lifetime is never stored and gives 0, removal is
        // all or nothing, and an add past int.MaxValue stops at int.MaxValue instead of wrapping,
        // as the snapshot without Lifetime confirms.
        Assert.Equal(3, Inventory.AddQuestSample(QuestSampleType.Rare, 3));
        Assert.Equal(0, Inventory.AddQuestSample(QuestSampleType.Lifetime, 3));
        Assert.False(Inventory.RemoveQuestSample(QuestSampleType.Rare, 4));
        Assert.True(Inventory.RemoveQuestSample(QuestSampleType.Rare, 1));
        Inventory.SetQuestSampleAbsolute(QuestSampleType.Common, int.MaxValue - 1);
        Assert.Equal(int.MaxValue, Inventory.AddQuestSample(QuestSampleType.Common, 5));
        Assert.Equal(new Dictionary<QuestSampleType, int> { [QuestSampleType.Common] = int.MaxValue, [QuestSampleType.Rare] = 2 },
            Inventory.GetQuestSampleSnapshot());
    }

    [Fact]
    public void PetSlotSwapsPetsThroughTheBackpack()
    {
        // EquipPet needs one in the backpack; equipping Potion over PureWater returns PureWater to
        // the backpack, the second UnequipPet fails on an empty slot, and the server setter equips
        // with no backpack check.
        Assert.False(Inventory.EquipPet(ShopItemType.PureWater));
        Inventory.AddToInventory(ShopItemType.PureWater, 1);
        Inventory.AddToInventory(Potion, 1);
        Assert.True(Inventory.EquipPet(ShopItemType.PureWater));
        Assert.True(Inventory.EquipPet(Potion));
        Assert.Equal(Potion, Inventory.GetPetSlot());
        Assert.Equal(1, Inventory.GetInventoryCount(ShopItemType.PureWater));
        Assert.True(Inventory.UnequipPet());
        Assert.False(Inventory.UnequipPet());
        Assert.Equal(1, Inventory.GetInventoryCount(Potion));
        Inventory.SetPetSlotFromServer(ShopItemType.PureWater);
        Assert.True(Inventory.IsPetEquipped());
    }

    [Fact]
    public void ReconcileAtLevel45GrantsBagsEquipsTier3AndIsIdempotent()
    {
        // SetCreditedLevel already reconciles, so the explicit call is a second pass: one
        // StarterBag and one BagTier2 show it grants nothing twice, BagTier3 is worn rather than
        // held, and unowned bags or non-bag items cannot be equipped.
        MetaProgression.Instance.SetCreditedLevel(45);
        Inventory.ReconcileBagsToProgression();
        Assert.Equal(ShopItemType.BagTier3, Inventory.GetBagSlot());
        Assert.Equal(3, Inventory.GetMaxBagSlots());
        Assert.Equal(1, Inventory.GetInventoryCount(ShopItemType.StarterBag));
        Assert.Equal(1, Inventory.GetInventoryCount(ShopItemType.BagTier2));
        Assert.Equal(0, Inventory.GetInventoryCount(ShopItemType.BagTier3));
        Assert.Equal(0, Inventory.GetInventoryCount(ShopItemType.BagTier4));
        Assert.False(Inventory.EquipBag(ShopItemType.BagTier4));
        Assert.False(Inventory.EquipBag(Potion));
    }

    [Fact]
    public void EquipBagParksAndBringsBackEachTiersGrid()
    {
        // Switching to BagTier2 parks the starter grid with its 2 Potions; AddToStoredBag moves
        // one from the backpack into that parked grid (3 in slot 0, 7 left) but refuses the tier
        // being worn.
        Inventory.AddToInventory(ShopItemType.BagTier2, 1);
        Inventory.AddToInventory(Potion, 10);
        Inventory.EquipToBag(0, Potion, 2);
        Assert.True(Inventory.EquipBag(ShopItemType.BagTier2));
        Assert.Equal(ShopItemType.Empty, Inventory.GetBagSlotType(0));
        Assert.Equal(Potion, Inventory.GetBagTierSlotType(ShopItemType.StarterBag, 0));

        Assert.True(Inventory.AddToStoredBag(ShopItemType.StarterBag, Potion));
        Assert.False(Inventory.AddToStoredBag(ShopItemType.BagTier2, Potion));
        Assert.Equal(3, Inventory.GetBagTierSlotCount(ShopItemType.StarterBag, 0));
        Assert.Equal(7, Inventory.GetInventoryCount(Potion));

        // Re-equipping StarterBag brings its 3 back into slot 0, empties the parked copy and
        // returns BagTier2 to the backpack; equipping the bag already worn succeeds but uses up no
        // StarterBag.
        Assert.True(Inventory.EquipBag(ShopItemType.StarterBag));
        Assert.Equal(3, Inventory.GetBagSlotCount(0));
        Assert.Equal(0, Inventory.GetBagTierSlotCount(ShopItemType.StarterBag, 0));
        Assert.Equal(1, Inventory.GetInventoryCount(ShopItemType.BagTier2));

        Inventory.AddToInventory(ShopItemType.StarterBag, 1);
        Assert.True(Inventory.EquipBag(ShopItemType.StarterBag));
        Assert.Equal(3, Inventory.GetBagSlotCount(0));
        Assert.Equal(1, Inventory.GetInventoryCount(ShopItemType.StarterBag));
    }

    [Fact]
    public void StoredBagSlotsFillToTheStackCapAndEmptyBackIntoTheBackpack()
    {
        // Six single adds fill stored slot 0 to its stack of 5 and spill 1 into slot 1, leaving 1
        // in the backpack; PureWater fails because none is held.
        Inventory.AddToInventory(ShopItemType.BagTier2, 1);
        Inventory.AddToInventory(Potion, 7);
        for (int i = 0; i < 6; i++)
            Assert.True(Inventory.AddToStoredBag(ShopItemType.BagTier2, Potion));
        Assert.Equal(5, Inventory.GetBagTierSlotCount(ShopItemType.BagTier2, 0));
        Assert.Equal(1, Inventory.GetBagTierSlotCount(ShopItemType.BagTier2, 1));
        Assert.False(Inventory.AddToStoredBag(ShopItemType.BagTier2, ShopItemType.PureWater));

        // With the cap at 4 the backpack's 1 leaves room for 3, so 3 of slot 0's 5 move and 2
        // stay; at 99 the last 2 move, an empty slot gives 0, and the backpack ends at 1 + 3 + 2 =
        // 6.
        GameBalanceConfig.Instance.inventoryMaxPerType = 4;
        Assert.Equal(3, Inventory.TakeFromStoredBagSlot(ShopItemType.BagTier2, 0));
        Assert.Equal(2, Inventory.GetBagTierSlotCount(ShopItemType.BagTier2, 0));
        GameBalanceConfig.Instance.inventoryMaxPerType = 99;
        Assert.Equal(2, Inventory.TakeFromStoredBagSlot(ShopItemType.BagTier2, 0));
        Assert.Equal(0, Inventory.TakeFromStoredBagSlot(ShopItemType.BagTier2, 0));
        Assert.Equal(6, Inventory.GetInventoryCount(Potion));
    }

    [Fact]
    public void BagSlotsEquipToTheStackCapUnequipClearAndFill()
    {
        // Equipping 5 with only 4 held fails; equipping 3 succeeds and plays the equip sound.
        Inventory.AddToInventory(Potion, 4);
        Assert.False(Inventory.EquipToBag(0, Potion, 5));
        Assert.True(Inventory.EquipToBag(0, Potion, 3));
        Assert.Equal("SFX/Equip", LastSound());
        // Slot 0 holds 3 of a stack of 5, so asking for 4 of the 7 held moves just 2 and still
        // returns true; slot 1 refuses because the starter bag has one slot outside test mode.
        Inventory.AddToInventory(Potion, 6);
        Assert.True(Inventory.EquipToBag(0, Potion, 4));
        Assert.Equal(5, Inventory.GetBagSlotCount(0));
        Assert.Equal(5, Inventory.GetInventoryCount(Potion));
        Assert.False(Inventory.EquipToBag(0, Potion, 1));
        Assert.False(Inventory.EquipToBag(1, Potion, 1));

        // At cap 8 unequip moves only the 3 the backpack (5) has room for, leaving 2; once the
        // backpack is at the cap it returns false and moves nothing.
        GameBalanceConfig.Instance.inventoryMaxPerType = 8;
        Assert.True(Inventory.UnequipFromBag(0));
        Assert.Equal(2, Inventory.GetBagSlotCount(0));
        Assert.False(Inventory.UnequipFromBag(0));
        Assert.Equal(2, Inventory.GetBagSlotCount(0));
        GameBalanceConfig.Instance.inventoryMaxPerType = 99;
        Assert.True(Inventory.UnequipFromBag(0));
        Assert.Equal(10, Inventory.GetInventoryCount(Potion));
        Assert.False(Inventory.UnequipFromBag(0));

        // In test mode FillBagsForTesting adds 16 new Potions on top of the 10 owned, and
        // ClearAllBagSlots discards them rather than returning them, so the total falls back to
        // 10.
        GameBalanceConfig.Instance.bagSlotTestMode = true;
        Inventory.FillBagsForTesting();
        Assert.Equal(16, Inventory.GetTotalOwned(Potion) - 10);
        Inventory.ClearAllBagSlots();
        Assert.Equal(10, Inventory.GetTotalOwned(Potion));
    }

    [Fact]
    public void BagLayoutSavesOnlyWhenSignedInAndRestoresFromTheServerCopy()
    {
        // The server copy is cleared first; while not signed in, an equip saves nothing and the
        // copy stays null.
        SupabaseClient.SaveBagLayoutAsync(null);
        Inventory.AddToInventory(Potion, 10);
        Inventory.EquipToBag(0, Potion, 4);
        Assert.Null(SupabaseClient.ServerBagLayoutJson);

        // Only the signed-in equip is saved, recording slot 0 with 5; the signed-out unequip
        // changes the game but not the copy, and restoring the copy takes 5 back out of the 10 in
        // the backpack.
        WalletManager.Instance.IsAuthenticated = true;
        Inventory.EquipToBag(0, Potion, 1);
        WalletManager.Instance.IsAuthenticated = false;
        Inventory.UnequipFromBag(0);
        Assert.Equal(10, Inventory.GetInventoryCount(Potion));

        Inventory.RestoreBagLayoutFromServer(SupabaseClient.ServerBagLayoutJson);
        Assert.Equal(Potion, Inventory.GetBagSlotType(0));
        Assert.Equal(5, Inventory.GetBagSlotCount(0));
        Assert.Equal(5, Inventory.GetInventoryCount(Potion));
    }

    [Fact]
    public void RestoreClampsToTheCapAndTheBackpackAndMalformedJsonClearsSlots()
    {
        // The restore asks for 10 but gets only the 3 the backpack holds, emptying it; a truncated
        // JSON string clears the slots instead of throwing.
        Inventory.AddToInventory(Potion, 3);
        Inventory.RestoreBagLayoutFromServer("{\"slots\":[{\"type\":\"HealthPotion\",\"count\":10}]}");
        Assert.Equal(3, Inventory.GetBagSlotCount(0));
        Assert.Equal(0, Inventory.GetInventoryCount(Potion));

        Inventory.RestoreBagLayoutFromServer("{\"slots\":[");
        Assert.Equal(ShopItemType.Empty, Inventory.GetBagSlotType(0));
    }

    [Fact]
    public void UsingABagItemHealsAndARefusedEffectKeepsTheItem()
    {
        // Test mode gives the bag the three slots used here.
        GameBalanceConfig.Instance.bagSlotTestMode = true;
        Inventory.AddToInventory(Potion, 2);
        Inventory.AddToInventory(ShopItemType.PureWater, 2);
        Inventory.EquipToBag(0, Potion, 1);
        Inventory.EquipToBag(1, ShopItemType.PureWater, 2);
        Inventory.EquipToBag(2, Potion, 1);

        // From 20 the Potion in slot 0 brings health to 70 and empties the slot.
        PlayerHealth.Local.currentHealth = 20f;
        Assert.True(Inventory.UseBagItem(0));
        Assert.Equal(70f, PlayerHealth.Local.currentHealth);
        Assert.Equal(ShopItemType.Empty, Inventory.GetBagSlotType(0));
        Assert.Equal("SFX/UseItem", LastSound());

        // PureWater is refused until TreeHealth is lowered, then raises it from 500 to 700 and
        // uses one of two; once the player's object is destroyed, slot 2 is refused and keeps its
        // Potion.
        Assert.False(Inventory.UseBagItem(1));
        TreeHealth.Instance.currentHealth = 500f;
        Assert.True(Inventory.UseBagItem(1));
        Assert.Equal(700f, TreeHealth.Instance.currentHealth);
        Assert.Equal(1, Inventory.GetBagSlotCount(1));

        Object.Destroy(PlayerHealth.Local.gameObject);
        Assert.False(Inventory.UseBagItem(2));
        Assert.Equal(1, Inventory.GetBagSlotCount(2));
    }
}
