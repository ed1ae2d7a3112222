using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryManager : MonoBehaviour {
    public static InventoryManager Instance { get; private set; }

    /// <summary>
    /// A second instance destroys itself before Load or the migration, so only the first one ever
    /// touches saved state or subscribes to events.
    /// </summary>
    void Awake() {
        if (Instance != null) {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        Load();
        // creditedLevel may not be ready yet — reconcile bags one frame later.
        StartCoroutine(DeferredReconcileBags());

        // WOLF-274 migration: drop any pre-274 per-sample save keys once, on first launch after the
        // rebalance ships. The retire flag ensures we only run the cleanup one time. Lifetime is
        // skipped explicitly.
        if (!PlayerPrefs.HasKey("quest_pp_retired_v1")) {
            foreach (QuestSampleType st in Enum.GetValues(typeof(QuestSampleType))) {
                if (st == QuestSampleType.Lifetime) continue;
                string key = $"quest_{st}";
                if (PlayerPrefs.HasKey(key)) PlayerPrefs.DeleteKey(key);
            }
            PlayerPrefs.SetInt("quest_pp_retired_v1", 1);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Waits one frame so that MetaProgression can set up its instance before creditedLevel is
    /// read. The handler is added here and removed in OnDestroy, so the subscription is made at
    /// most once per instance.
    /// </summary>
    IEnumerator DeferredReconcileBags() {
        yield return null;
        ReconcileBagsToProgression();
        // WOLF-724: re-reconcile whenever creditedLevel ticks so upgrading a tier doesn't leave the
        // character unable to see its new bag type until next scene reload.
        if (MetaProgression.Instance != null) MetaProgression.Instance.OnCreditedLevelChanged += OnCreditedLevelChanged;
    }

    void OnCreditedLevelChanged(int _) => ReconcileBagsToProgression();

    void OnDestroy() {
        if (MetaProgression.Instance != null) MetaProgression.Instance.OnCreditedLevelChanged -= OnCreditedLevelChanged;
        // Clears the static only if it points at this object, so a destroyed duplicate cannot null
        // out the live instance.
        if (Instance == this) Instance = null;
    }

    // WOLF-308: extract-overflow staging. Items picked up while the bag is full land here; the
    // report scene drains this on extract. PvP deaths clear it via ClearPendingOverflow.
    readonly Dictionary<ShopItemType, int> pendingOverflow = new Dictionary<ShopItemType, int>();
    public Action OnPendingOverflowChanged;

    /// <summary>
    /// Counts staged for the current run only. They are not in the backpack until
    /// DrainOverflowAtExtract runs.
    /// </summary>
    public int GetPendingOverflowCount(ShopItemType type) {
        if (type == ShopItemType.Empty) return 0;
        return pendingOverflow.TryGetValue(type, out int c) ? c : 0;
    }

    /// <summary>
    /// Returns a copy, so callers can read or change it without altering the pending pool.
    /// </summary>
    public Dictionary<ShopItemType, int> GetPendingOverflowSnapshot() {
        return new Dictionary<ShopItemType, int>(pendingOverflow);
    }

    public int GetPendingOverflowTotal() {
        int sum = 0;
        foreach (var kvp in pendingOverflow) sum += kvp.Value;
        return sum;
    }

    // WOLF-354: accumulate overflow items into the pending bucket and notify listeners.
    void AddPendingOverflow(ShopItemType type, int amount) {
        // Zero or negative amounts are ignored, so listeners are only notified when a count
        // actually grows.
        if (type == ShopItemType.Empty || amount <= 0) return;
        pendingOverflow.TryGetValue(type, out int current);
        pendingOverflow[type] = current + amount;
        OnPendingOverflowChanged?.Invoke();
    }

    public void ClearPendingOverflow() {
        if (pendingOverflow.Count == 0) return;
        pendingOverflow.Clear();
        OnPendingOverflowChanged?.Invoke();
    }

    // WOLF-354: run-end drain. Try to fit each pending entry into backpack inventory up to its cap;
    // anything past the cap sells for GameBalanceConfig.potionSellPrice com. The dictionary is
    // cleared at the end so the next run starts empty. Single event fire at the end so the
    // orchestrator can show one aggregated popup.
    public void DrainOverflowAtExtract() {
        // With nothing pending, this returns early and the change event does not fire.
        if (pendingOverflow.Count == 0) return;

        var cfg = GameBalanceConfig.Instance;
        // If no balance config is loaded, the sell price falls back to 200 per unit.
        int potionPrice = cfg != null ? cfg.potionSellPrice : 200;
        int wave = WaveManager.Instance != null ? WaveManager.Instance.CurrentWave : 0;
        int totalMovedToBackpack = 0;
        int totalSold = 0;

        // Snapshot keys to avoid mutation during iteration.
        var keys = new List<ShopItemType>(pendingOverflow.Keys);
        foreach (var type in keys) {
            int overflow = pendingOverflow[type];
            int moved = 0;
            // Units are added one at a time because AddToInventory clamps a larger amount to the
            // cap and still returns true. A bulk add would hide how many units really fit. For
            // example, with a cap of 99, a backpack of 97 and 5 pending, 2 are moved and 3 are
            // sold, which at 200 each gives 600.
            for (int i = 0; i < overflow; i++) {
                if (!AddToInventory(type, 1)) break; // bag cap hit mid-drain — stop and sell rest
                moved++;
            }
            int sold = overflow - moved;
            totalMovedToBackpack += moved;
            totalSold += sold;
            // Sold units are still cleared below when ResourceManager is missing, so no coins are
            // paid for them in that case.
            if (sold > 0 && ResourceManager.Instance != null) {
                int coins = sold * potionPrice;
                ResourceManager.Instance.AddCores(coins);
                // WOLF-323 / WOLF-354: sell-for-com at the cap goes to the ledger so it shows up
                // in the run-history Rewards tab next to other drops.
                if (RunLedger.Instance != null) RunLedger.Instance.LogTokenDrop(wave, coins, "extract_overflow_sell");
            }
        }

        // The pool is cleared and the event fires once after every type is handled, so listeners
        // see a single aggregated change.
        pendingOverflow.Clear();
        OnPendingOverflowChanged?.Invoke();
    }

    // ===== BACKPACK INVENTORY =====

    public int GetInventoryCount(ShopItemType type) {
        if (type == ShopItemType.Empty) return 0;
        // This reads the backpack count only. Units sitting in bag slots are counted by
        // GetTotalOwned.
        return PlayerPrefs.GetInt($"inv_{type}", 0);
    }

    /// <summary>
    /// Returns false only when the count is already at the cap. A partial add clamps and still
    /// returns true. For example, at 98 with a cap of 99, adding 5 stores 99.
    /// </summary>
    public bool AddToInventory(ShopItemType type, int amount = 1) {
        if (type == ShopItemType.Empty || amount <= 0) return false;
        var cfg = GameBalanceConfig.Instance;
        int maxPerType = cfg != null ? cfg.inventoryMaxPerType : 99;
        string key = $"inv_{type}";
        int current = PlayerPrefs.GetInt(key, 0);
        if (current >= maxPerType) return false;
        int next = Mathf.Min(current + amount, maxPerType);
        PlayerPrefs.SetInt(key, next);
        PlayerPrefs.Save();
        return true;
    }

    public bool RemoveFromInventory(ShopItemType type, int amount = 1) {
        if (type == ShopItemType.Empty || amount <= 0) return false;
        string key = $"inv_{type}";
        int current = PlayerPrefs.GetInt(key, 0);
        // The remove is all or nothing: when fewer than `amount` are held, nothing is removed.
        if (current < amount) return false;
        PlayerPrefs.SetInt(key, current - amount);
        PlayerPrefs.Save();
        return true;
    }

    // Total owned = backpack inventory + units sitting in bag slots. This is what the Shop
    // "Owned" counter should show — equipping moves units from backpack into a slot without
    // changing the total.
    public int GetTotalOwned(ShopItemType type) {
        if (type == ShopItemType.Empty) return 0;
        int count = GetInventoryCount(type);
        int slotCount = GetMaxBagSlots();
        for (int i = 0; i < slotCount; i++) {
            if (GetBagSlotType(i) != type) continue;
            count += GetBagSlotCount(i);
        }
        return count;
    }

    // ===== SERVER SYNC (WOLF-285) =====
    // These setters overwrite local state wholesale from a server response — they bypass the
    // per-type cap so a stale local value can't clamp a fresh server count downward.

    // `newCounts` is the full new snapshot; any type the dictionary doesn't mention is reset to 0.
    public void SyncFromServer(Dictionary<ShopItemType, int> newCounts) {
        if (newCounts == null) return;
        foreach (ShopItemType t in Enum.GetValues(typeof(ShopItemType))) {
            if (t == ShopItemType.Empty) continue;
            string key = $"inv_{t}";
            int n = 0;
            // A negative server count is stored as 0. The per-type cap is not applied, so a server
            // value above the cap is kept.
            if (newCounts.TryGetValue(t, out int v)) n = Math.Max(0, v);
            PlayerPrefs.SetInt(key, n);
        }
        PlayerPrefs.Save();
    }

    // Each server entry carries a tender ("mc" or "cc"). Unknown item keys and tenders are skipped.
    public void SyncFromServerTender(SupabaseClient.InventoryEntry[] entries) {
        // Wipe per-type counters before re-applying so deletions on the server flow through as
        // zeros instead of lingering locally.
        foreach (ShopItemType t in Enum.GetValues(typeof(ShopItemType))) {
            if (t == ShopItemType.Empty) continue;
            PlayerPrefs.SetInt($"inv_mc_{t}", 0);
            PlayerPrefs.SetInt($"inv_cc_{t}", 0);
        }
        if (entries != null) {
            foreach (var e in entries) {
                // Null entries, unknown item keys and tenders other than "mc" or "cc" leave the
                // zero written by the wipe above.
                if (e == null || string.IsNullOrEmpty(e.item)) continue;
                ShopItemType type = InventoryKeys.FromServerKey(e.item);
                if (type == ShopItemType.Empty) continue;
                int count = Math.Max(0, e.count);
                if (e.tender == "mc") PlayerPrefs.SetInt($"inv_mc_{type}", count);
                else if (e.tender == "cc") PlayerPrefs.SetInt($"inv_cc_{type}", count);
            }
        }
        // Recompute the legacy `inv_{type}` total so existing UI reads the combined balance.
        foreach (ShopItemType t in Enum.GetValues(typeof(ShopItemType))) {
            if (t == ShopItemType.Empty) continue;
            int mc = PlayerPrefs.GetInt($"inv_mc_{t}", 0);
            int cc = PlayerPrefs.GetInt($"inv_cc_{t}", 0);
            PlayerPrefs.SetInt($"inv_{t}", mc + cc);
        }
        PlayerPrefs.Save();
    }

    // Per-tender read for UI. Returns 0 when no row exists for (type, tender).
    public int GetTenderCount(ShopItemType type, string tender) {
        if (type == ShopItemType.Empty) return 0;
        if (tender != "mc" && tender != "cc") return 0;
        return PlayerPrefs.GetInt($"inv_{tender}_{type}", 0);
    }

    // Adjusts one tender's count (floored at 0) and recomputes the combined total.
    public void AdjustTenderCount(ShopItemType type, string tender, int delta) {
        if (type == ShopItemType.Empty) return;
        if (tender != "mc" && tender != "cc") return;
        string tenderKey = $"inv_{tender}_{type}";
        int cur = PlayerPrefs.GetInt(tenderKey, 0);
        // The result is floored at 0. For example, with mc at 3 and a delta of -5, mc becomes 0.
        // The combined total is then recomputed from both tenders.
        int next = Math.Max(0, cur + delta);
        PlayerPrefs.SetInt(tenderKey, next);
        int mc = PlayerPrefs.GetInt($"inv_mc_{type}", 0);
        int cc = PlayerPrefs.GetInt($"inv_cc_{type}", 0);
        PlayerPrefs.SetInt($"inv_{type}", mc + cc);
        PlayerPrefs.Save();
    }

    // Snapshot every ShopItemType currently owned (backpack + bag slots) with a count above zero.
    public Dictionary<ShopItemType, int> GetOwnedSnapshot() {
        var snap = new Dictionary<ShopItemType, int>();
        foreach (ShopItemType t in Enum.GetValues(typeof(ShopItemType))) {
            if (t == ShopItemType.Empty) continue;
            int owned = GetTotalOwned(t);
            if (owned > 0) snap[t] = owned;
        }
        return snap;
    }

    // ===== ACCOUNT-BOUND BLUEPRINTS =====

    public int GetQuestSampleCount(QuestSampleType type) {
        if (type == QuestSampleType.Lifetime) return 0;
        return PlayerPrefs.GetInt($"quest_{type}", 0);
    }

    // Returns the new total after adding. Saturated at int.MaxValue to avoid overflow on absurd
    // grinds — sample counts have no cap, but the int type does.
    public int AddQuestSample(QuestSampleType type, int amount = 1) {
        // Lifetime and non-positive amounts change nothing and return the current count, which is
        // 0 for Lifetime.
        if (type == QuestSampleType.Lifetime || amount <= 0) return GetQuestSampleCount(type);
        string key = $"quest_{type}";
        int current = PlayerPrefs.GetInt(key, 0);
        // The check is written as amount > MaxValue - current so that current + amount is never
        // computed when it would overflow. For example, if current is int.MaxValue - 1 and amount
        // is 5, the stored value is int.MaxValue.
        int next = amount > int.MaxValue - current ? int.MaxValue : current + amount;
        PlayerPrefs.SetInt(key, next);
        PlayerPrefs.Save();
        return next;
    }

    // Decrement without refund. Returns false if the player holds fewer than `amount`.
    public bool RemoveQuestSample(QuestSampleType type, int amount = 1) {
        if (type == QuestSampleType.Lifetime || amount <= 0) return false;
        string key = $"quest_{type}";
        int current = PlayerPrefs.GetInt(key, 0);
        if (current < amount) return false;
        PlayerPrefs.SetInt(key, current - amount);
        PlayerPrefs.Save();
        return true;
    }

    // Snapshot of every sample type with a count above zero.
    public Dictionary<QuestSampleType, int> GetQuestSampleSnapshot() {
        var snap = new Dictionary<QuestSampleType, int>();
        foreach (QuestSampleType t in Enum.GetValues(typeof(QuestSampleType))) {
            if (t == QuestSampleType.Lifetime) continue;
            int n = GetQuestSampleCount(t);
            if (n > 0) snap[t] = n;
        }
        return snap;
    }

    // Admin: overwrite a single sample count. `count` is clamped to 0.
    public void SetQuestSampleAbsolute(QuestSampleType type, int count) {
        if (type == QuestSampleType.Lifetime) return;
        if (count < 0) count = 0;
        PlayerPrefs.SetInt($"quest_{type}", count);
        PlayerPrefs.Save();
    }

// ===== PET EQUIPMENT SLOT =====
// WOLF-334: pets live in their own slot. Default off (Empty).
const string PET_KEY = "pet_slot_type";

public ShopItemType GetPetSlot() {
    string s = PlayerPrefs.GetString(PET_KEY, ShopItemType.Empty.ToString());
    // An unparsable saved value reads as Empty, which means no pet is equipped.
    return Enum.TryParse(s, out ShopItemType t) ? t : ShopItemType.Empty;
}

public bool IsPetEquipped() {
    return GetPetSlot() != ShopItemType.Empty;
}



// ===== STORAGE BAG (dedicated equipment slot) =====
// The bag goes in its own slot. Equipping a new tier drops the old one into the backpack.

const string BAG_KEY = "bag_slot_type";

public ShopItemType GetBagSlot() {
    string s = PlayerPrefs.GetString(BAG_KEY, ShopItemType.StarterBag.ToString());
    // With no saved value, or one that cannot be parsed, the equipped bag reads as StarterBag
    // rather than Empty.
    return Enum.TryParse(s, out ShopItemType t) ? t : ShopItemType.StarterBag;
}

public bool IsBag(ShopItemType type) {
    switch (type) {
        case ShopItemType.StarterBag:
        case ShopItemType.BagTier2:
        case ShopItemType.BagTier3:
        case ShopItemType.BagTier4:
            return true;
        default:
            return false;
    }
}

public int GetBagInternalSlots(ShopItemType type) {
    switch (type) {
        case ShopItemType.StarterBag: return 1;
        case ShopItemType.BagTier2:   return 2;
        case ShopItemType.BagTier3:   return 3;
        case ShopItemType.BagTier4:   return 4;
        default:                      return 0;
    }
}

public int GetBagTier(ShopItemType type) {
    switch (type) {
        case ShopItemType.StarterBag: return 1;
        case ShopItemType.BagTier2:   return 2;
        case ShopItemType.BagTier3:   return 3;
        case ShopItemType.BagTier4:   return 4;
        default:                      return 0;
    }
}

// Highest bag tier a character at `creditedLevel` deserves as a free entitlement. WOLF-724.
public ShopItemType GetBagTierForLevel(int creditedLevel) {
    if (creditedLevel >= 60) return ShopItemType.BagTier4;
    if (creditedLevel >= 40) return ShopItemType.BagTier3;
    if (creditedLevel >= 20) return ShopItemType.BagTier2;
    return ShopItemType.StarterBag;
}

public bool EquipBag(ShopItemType type) {
    if (!IsBag(type)) return false;
    if (GetInventoryCount(type) < 1) return false;

    ShopItemType old = GetBagSlot();
    // Re-equipping the bag that is already equipped changes nothing: its slots stay, and so does
    // any spare copy in the backpack.
    if (old == type) return true;
    // The outgoing bag's active slots are parked before RestoreSlotsFrom runs. In the other order,
    // the incoming bag's contents would overwrite the outgoing bag's items in the shared bag_{i}
    // keys.
    if (old != ShopItemType.Empty) {
        // Park the active slot contents under the outgoing bag's per-tier keys, then return
        // the outgoing bag to the backpack.
        StashActiveSlotsInto(old);
        AddToInventory(old, 1);
    }
    // The outgoing bag is returned to the backpack before the incoming one is removed.
    if (!RemoveFromInventory(type, 1)) return false;

    PlayerPrefs.SetString(BAG_KEY, type.ToString());
    RestoreSlotsFrom(type);
    PlayerPrefs.Save();
    return true;
}

// ===== PER-BAG-TIER STORED GRID (WOLF-624) =====
// Each bag tier's stored contents live under keys namespaced by the bag's enum value. Equipping a
// different bag doesn't wipe the outgoing one's grid, so switching back reveals the same items.

static string TierKey(ShopItemType bagType, int slot) => $"bag_t{(int)bagType}_{slot}";
static string TierCountKey(ShopItemType bagType, int slot) => $"bagCount_t{(int)bagType}_{slot}";

public ShopItemType GetBagTierSlotType(ShopItemType bagType, int slot) {
    if (slot < 0 || slot >= GetBagInternalSlots(bagType)) return ShopItemType.Empty;
    string s = PlayerPrefs.GetString(TierKey(bagType, slot), ShopItemType.Empty.ToString());
    return Enum.TryParse(s, out ShopItemType t) ? t : ShopItemType.Empty;
}

public int GetBagTierSlotCount(ShopItemType bagType, int slot) {
    if (slot < 0 || slot >= GetBagInternalSlots(bagType)) return 0;
    return PlayerPrefs.GetInt(TierCountKey(bagType, slot), 0);
}

public void SetBagTierSlot(ShopItemType bagType, int slot, ShopItemType type, int count) {
    if (slot < 0 || slot >= GetBagInternalSlots(bagType)) return;
    // Either an Empty type or a count of zero or less clears the slot, so a stored slot never
    // holds a type with a zero count.
    if (type == ShopItemType.Empty || count <= 0) {
        PlayerPrefs.SetString(TierKey(bagType, slot), ShopItemType.Empty.ToString());
        PlayerPrefs.SetInt(TierCountKey(bagType, slot), 0);
    } else {
        PlayerPrefs.SetString(TierKey(bagType, slot), type.ToString());
        PlayerPrefs.SetInt(TierCountKey(bagType, slot), count);
    }
    PlayerPrefs.Save();
}

// Add one of `type` to the per-tier grid of a stored (unequipped) bag. Returns false if the bag
// isn't actually stored or the grid is full.
public bool AddToStoredBag(ShopItemType bagType, ShopItemType type) {
    if (!IsBag(bagType)) return false;
    // The equipped bag's contents live in the active bag_{i} keys, not its tier keys, so writing
    // here would be overwritten when the bag is next equipped.
    if (GetBagSlot() == bagType) return false; // currently equipped — shouldn't route here

    // Backpack guard (WOLF-752): refuse when the backpack holds none of this item.
    if (GetInventoryCount(type) < 1) return false;

    int capacity = GetBagInternalSlots(bagType);
    int maxPerSlot = GetMaxStackPerSlot();

    // The first pass tops up an existing stack of the same type. Only if none has room does the
    // second pass take an empty slot.
    for (int i = 0; i < capacity; i++) {
        ShopItemType st = GetBagTierSlotType(bagType, i);
        int sc = GetBagTierSlotCount(bagType, i);
        if (st == type && sc < maxPerSlot) {
            if (!RemoveFromInventory(type, 1)) return false;
            SetBagTierSlot(bagType, i, type, sc + 1);
            return true;
        }
    }
    for (int i = 0; i < capacity; i++) {
        if (GetBagTierSlotType(bagType, i) == ShopItemType.Empty) {
            if (!RemoveFromInventory(type, 1)) return false;
            SetBagTierSlot(bagType, i, type, 1);
            return true;
        }
    }
    return false;
}

// Pull stored units out of a single per-tier slot back to the backpack.
public int TakeFromStoredBagSlot(ShopItemType bagType, int slot) {
    if (!IsBag(bagType)) return 0;
    if (GetBagSlot() == bagType) return 0;
    ShopItemType t = GetBagTierSlotType(bagType, slot);
    int c = GetBagTierSlotCount(bagType, slot);
    if (t == ShopItemType.Empty || c <= 0) return 0;
    // The stack is returned in one call, up to the backpack's per-type cap, and what doesn't fit
    // stays in the slot. The return value is the count that was taken from the slot.
    int before = GetInventoryCount(t);
    AddToInventory(t, c);
    int moved = GetInventoryCount(t) - before;
    SetBagTierSlot(bagType, slot, t, c - moved);
    return moved;
}

// Park the active slot prefs (bag_{i}/bagCount_{i}) under the outgoing bag's per-tier keys
// before RestoreSlotsFrom overwrites the active prefs.
void StashActiveSlotsInto(ShopItemType bagType) {
    // The outgoing bag's capacity bounds the loop, and every active slot it covers is reset to
    // Empty after being copied.
    int capacity = GetBagInternalSlots(bagType);
    for (int i = 0; i < capacity; i++) {
        string activeTypeKey = $"bag_{i}";
        string activeCountKey = $"bagCount_{i}";
        string slotType = PlayerPrefs.GetString(activeTypeKey, ShopItemType.Empty.ToString());
        int slotCount = PlayerPrefs.GetInt(activeCountKey, 0);
        PlayerPrefs.SetString(TierKey(bagType, i), slotType);
        PlayerPrefs.SetInt(TierCountKey(bagType, i), slotCount);
        PlayerPrefs.SetString(activeTypeKey, ShopItemType.Empty.ToString());
        PlayerPrefs.SetInt(activeCountKey, 0);
    }
}

void RestoreSlotsFrom(ShopItemType bagType) {
    int capacity = GetBagInternalSlots(bagType);
    for (int i = 0; i < capacity; i++) {
        ShopItemType t = GetBagTierSlotType(bagType, i);
        int c = GetBagTierSlotCount(bagType, i);
        PlayerPrefs.SetString($"bag_{i}", t.ToString());
        PlayerPrefs.SetInt($"bagCount_{i}", c);
        // Clear the per-tier copy now that the active prefs hold this data.
        PlayerPrefs.SetString(TierKey(bagType, i), ShopItemType.Empty.ToString());
        PlayerPrefs.SetInt(TierCountKey(bagType, i), 0);
    }
}

// Idempotent: grant any bags the character's credited level entitles it to and that it isn't
// already holding, then equip the best higher-tier bag in the backpack. Runs one frame after
// Awake and again whenever creditedLevel changes (WOLF-724).
public void ReconcileBagsToProgression() {
    int lvl = MetaProgression.Instance != null ? MetaProgression.Instance.creditedLevel : 0;
    ShopItemType earned = GetBagTierForLevel(lvl);
    int earnedTier = GetBagTier(earned);

    ShopItemType[] bagTiers = { ShopItemType.StarterBag, ShopItemType.BagTier2, ShopItemType.BagTier3, ShopItemType.BagTier4 };

    // Grant — ensure each entitled bag is at least in backpack (idempotent: only adds if 0).
    for (int i = 0; i < bagTiers.Length; i++) {
        ShopItemType bt = bagTiers[i];
        // bagTiers is in ascending tier order, so the first tier above the earned one ends the
        // grant loop.
        if (GetBagTier(bt) > earnedTier) break;
        bool equippedByUs = GetBagSlot() == bt;
        // An equipped bag is not in the backpack, so without this check the equipped tier would be
        // granted again as a second copy.
        if (GetInventoryCount(bt) == 0 && !equippedByUs) AddToInventory(bt, 1);
    }

    // Upgrade equip — walk down from the highest tier and equip the first one above the current
    // tier that's in the backpack.
    int currentTier = GetBagTier(GetBagSlot());
    // The loop walks from the highest tier down and stops at the current tier, so a bag is never
    // swapped for a lower one. For example, at level 45 with StarterBag equipped, StarterBag,
    // BagTier2 and BagTier3 are granted if missing, and BagTier3 is then equipped.
    for (int i = bagTiers.Length - 1; i >= 0; i--) {
        ShopItemType bt = bagTiers[i];
        if (GetBagTier(bt) <= currentTier) break;
        if (GetInventoryCount(bt) > 0) {
            EquipBag(bt);
            break;
        }
    }
}

// Equipping swaps any currently-equipped pet back into the backpack.
public bool EquipPet(ShopItemType type) {
    if (type == ShopItemType.Empty) return false;
    if (GetInventoryCount(type) < 1) return false;

    // The old pet goes back to the backpack before the new one is taken out. Equipping the same
    // type therefore succeeds even with only one in the backpack.
    if (IsPetEquipped()) UnequipPet();
    if (!RemoveFromInventory(type, 1)) return false;

    PlayerPrefs.SetString(PET_KEY, type.ToString());
    PlayerPrefs.Save();
    return true;
}

public bool UnequipPet() {
    ShopItemType current = GetPetSlot();
    if (current == ShopItemType.Empty) return false;
    AddToInventory(current, 1);
    PlayerPrefs.SetString(PET_KEY, ShopItemType.Empty.ToString());
    PlayerPrefs.Save();
    return true;
}

public void SetPetSlotFromServer(ShopItemType type) {
    PlayerPrefs.SetString(PET_KEY, type.ToString());
    PlayerPrefs.Save();
}

// ===== BAG GRID SLOTS =====

public ShopItemType GetBagSlotType(int slotIndex) {
    if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return ShopItemType.Empty;
    string s = PlayerPrefs.GetString($"bag_{slotIndex}", ShopItemType.Empty.ToString());
    return Enum.TryParse(s, out ShopItemType t) ? t : ShopItemType.Empty;
}

public int GetBagSlotCount(int slotIndex) {
    if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return 0;
    // A slot whose type is Empty reports 0 even if a stale count is left in its count key.
    if (GetBagSlotType(slotIndex) == ShopItemType.Empty) return 0;
    return PlayerPrefs.GetInt($"bagCount_{slotIndex}", 0);
}

public int GetMaxBagSlots() {
    var cfg = GameBalanceConfig.Instance;
    // Test mode forces 4 slots regardless of the equipped bag. Otherwise a non-bag value falls
    // back to a single slot.
    if (cfg != null && cfg.bagSlotTestMode) return 4;
    ShopItemType bag = GetBagSlot();
    int internalSlots = GetBagInternalSlots(bag);
    if (internalSlots > 0) return internalSlots;
    return 1;
}

// Per-grid-slot stack cap, taken from MetaProgression.
public int GetMaxStackPerSlot() {
    var cfg = GameBalanceConfig.Instance;
    if (cfg != null && cfg.bagSlotTestMode) return 4;
    // Without MetaProgression, each slot holds 1.
    if (MetaProgression.Instance != null) return MetaProgression.Instance.GetConsumableMaxStack();
    return 1;
}

public void FillBagsForTesting() {
    int slotCount = GetMaxBagSlots();
    int maxStack = GetMaxStackPerSlot();
    for (int i = 0; i < slotCount; i++) {
        PlayerPrefs.SetString($"bag_{i}", ShopItemType.HealthPotion.ToString());
        PlayerPrefs.SetInt($"bagCount_{i}", maxStack);
    }
    PlayerPrefs.Save();
}

// Move qty from backpack inventory into a bag slot. Returns true on success.
// Supports stacking same-type items up to the per-slot stack cap.
public bool EquipToBag(int slotIndex, ShopItemType type, int count) {
    if (type == ShopItemType.Empty || count <= 0) return false;
    if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return false;

    int maxPerSlot = GetMaxStackPerSlot();
    ShopItemType existing = GetBagSlotType(slotIndex);
    if (existing != ShopItemType.Empty && existing != type) return false;

    int existingCount = existing == type ? GetBagSlotCount(slotIndex) : 0;
    // The move is limited by the room left in the slot. For example, with a cap of 5, 3 already
    // held and 4 requested, 2 are moved. When the backpack holds fewer than that, nothing is
    // moved.
    int allowed = Mathf.Min(count, maxPerSlot - existingCount);
    if (allowed <= 0) return false;

    if (GetInventoryCount(type) < allowed) return false;

    RemoveFromInventory(type, allowed);
    PlayerPrefs.SetString($"bag_{slotIndex}", type.ToString());
    PlayerPrefs.SetInt($"bagCount_{slotIndex}", existingCount + allowed);
    PlayerPrefs.Save();
    SFXManager.Instance?.Play(SFXType.Equip, 0.5f);
    SaveBagToServer();
    return true;
}

public bool UnequipFromBag(int slotIndex) {
    if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return false;
    ShopItemType type = GetBagSlotType(slotIndex);
    int count = GetBagSlotCount(slotIndex);
    if (type == ShopItemType.Empty || count <= 0) return false;

    // Only what fits under the backpack's per-type cap leaves the slot; the rest stays in it.
    int before = GetInventoryCount(type);
    if (!AddToInventory(type, count)) return false;
    int left = count - (GetInventoryCount(type) - before);
    if (left > 0) {
        PlayerPrefs.SetInt($"bagCount_{slotIndex}", left);
        PlayerPrefs.Save();
    } else ClearBagSlot(slotIndex);
    SFXManager.Instance?.Play(SFXType.Equip, 0.45f);
    SaveBagToServer();
    return true;
}

// WOLF-285: bag slot contents live in local PlayerPrefs (prefix bag_ / bagCount_), so the full
// slot array is sent to the server on every mutation and restored from it on login.
// JsonUtility has no array-of-POCO support at top level, so we wrap into a small container
// before serializing.
[Serializable]
class BagSlotDto {
    public string type;
    public int count;
}

[Serializable]
class BagLayoutDto {
    public BagSlotDto[] slots;
}

public string SerializeBagLayout() {
    int slotCount = GetMaxBagSlots();
    // The array length follows the current slot count, so a layout saved under a smaller bag
    // restores only its own slots.
    var dto = new BagLayoutDto { slots = new BagSlotDto[slotCount] };
    for (int i = 0; i < slotCount; i++) {
        ShopItemType t = GetBagSlotType(i);
        dto.slots[i] = new BagSlotDto {
            type  = t.ToString(),
            count = GetBagSlotCount(i),
        };
    }
    return JsonUtility.ToJson(dto);
}

public void SaveBagToServer() {
    if (WalletManager.Instance == null || !WalletManager.Instance.IsAuthenticated) return;
    SupabaseClient.SaveBagLayoutAsync(SerializeBagLayout());
}

// Overwrite local bag slot prefs from a server snapshot. Assumes slots have already been drained
// into inventory so we can directly subtract from inventory without double-counting. Each slot
// is clamped to the stack cap and to what the backpack actually holds.
public void RestoreBagLayoutFromServer(string json) {
    int slotCount = GetMaxBagSlots();
    int maxPerSlot = GetMaxStackPerSlot();

    BagLayoutDto dto = null;
    if (!string.IsNullOrEmpty(json)) {
        // Malformed JSON is treated the same as an empty layout, so every slot is cleared.
        try { dto = JsonUtility.FromJson<BagLayoutDto>(json); } catch { dto = null; }
    }

    for (int i = 0; i < slotCount; i++) {
        ShopItemType t = ShopItemType.Empty;
        int c = 0;
        if (dto != null && dto.slots != null && i < dto.slots.Length && dto.slots[i] != null) {
            if (Enum.TryParse(dto.slots[i].type, out ShopItemType parsed)) t = parsed;
            c = Mathf.Max(0, dto.slots[i].count);
        }

        if (t == ShopItemType.Empty || c <= 0) {
            PlayerPrefs.SetString($"bag_{i}", ShopItemType.Empty.ToString());
            PlayerPrefs.SetInt($"bagCount_{i}", 0);
            continue;
        }

        // Each slot is limited by the server count, the stack cap and the backpack count. For
        // example, server 10, cap 5 and backpack 3 gives 3. The units are then taken out of the
        // backpack.
        int clamped = Mathf.Min(c, maxPerSlot, GetInventoryCount(t));
        if (clamped <= 0) {
            PlayerPrefs.SetString($"bag_{i}", ShopItemType.Empty.ToString());
            PlayerPrefs.SetInt($"bagCount_{i}", 0);
            continue;
        }

        RemoveFromInventory(t, clamped);
        PlayerPrefs.SetString($"bag_{i}", t.ToString());
        PlayerPrefs.SetInt($"bagCount_{i}", clamped);
    }
    PlayerPrefs.Save();
}

public bool UseBagItem(int slotIndex) {
    if (slotIndex < 0 || slotIndex >= GetMaxBagSlots()) return false;
    ShopItemType type = GetBagSlotType(slotIndex);
    int count = GetBagSlotCount(slotIndex);
    if (type == ShopItemType.Empty || count <= 0) return false;

    // The effect is applied first. If it is refused, for example when there is no local player or
    // the tree cannot accept healing, the item is not consumed.
    if (!ApplyItemEffect(type)) return false;
    SFXManager.Instance?.Play(SFXType.UseItem, 0.6f);

    count--;
    if (count <= 0) ClearBagSlot(slotIndex);
    else {
        PlayerPrefs.SetInt($"bagCount_{slotIndex}", count);
        PlayerPrefs.Save();
    }
    return true;
}

bool ApplyItemEffect(ShopItemType type) {
    var cfg = GameBalanceConfig.Instance;
    switch (type) {
        case ShopItemType.HealthPotion: {
            var player = GetPlayerHealth();
            if (player == null) return false;
            float healAmount = cfg != null ? cfg.potionHealAmount : 50f;
            player.Heal(healAmount, true);
            return true;
        }
        case ShopItemType.PureWater: {
            if (TreeHealth.Instance == null) return false;
            if (!TreeHealth.Instance.CanAcceptHealing()) return false;
            // PureWater heals the tree by a fixed 200, which is not taken from the balance config.
            TreeHealth.Instance.Heal(200f);
            return true;
        }
        default:
            return false;
    }
}

PlayerHealth cachedPlayerHealth;
PlayerHealth GetPlayerHealth() {
    // Unity's null check also treats a destroyed PlayerHealth as null, so a stale cache is fetched
    // again.
    if (cachedPlayerHealth == null) cachedPlayerHealth = PlayerHealth.Local;
    return cachedPlayerHealth;
}

public PickupResult TryPickupItem(ShopItemType type) {
    if (type == ShopItemType.Empty) return PickupResult.Failed;
    int maxPerSlot = GetMaxStackPerSlot();
    int maxSlotsCount = GetMaxBagSlots();

    // Same-type stacking: check from back to front — top of screen first (index maxSlotsCount-1),
    // then scrolling toward bottom (lower indices). Finds the most recently equipped slot with room.
    for (int i = maxSlotsCount - 1; i >= 0; i--) {
        if (GetBagSlotType(i) != type) continue;
        int existing = GetBagSlotCount(i);
        if (existing >= maxPerSlot) continue;
        PlayerPrefs.SetInt($"bagCount_{i}", existing + 1);
        PlayerPrefs.Save();
        return PickupResult.AddedToBag;
    }

    // Find an empty bag slot — same back-to-front order (highest index = top of screen).
    for (int i = maxSlotsCount - 1; i >= 0; i--) {
        if (GetBagSlotType(i) != ShopItemType.Empty) continue;
        PlayerPrefs.SetString($"bag_{i}", type.ToString());
        PlayerPrefs.SetInt($"bagCount_{i}", 1);
        PlayerPrefs.Save();
        return PickupResult.AddedToBag;
    }

    // Bag slots full → stage in the pending-overflow pool for drain on extract (WOLF-308/354).
    AddPendingOverflow(type, 1);
    return PickupResult.AutoSold;
}

public void ClearAllBagSlots() {
    int slotCount = GetMaxBagSlots();
    for (int i = 0; i < slotCount; i++) ClearBagSlot(i);
}

void ClearBagSlot(int slotIndex) {
    PlayerPrefs.SetString($"bag_{slotIndex}", ShopItemType.Empty.ToString());
    PlayerPrefs.SetInt($"bagCount_{slotIndex}", 0);
    PlayerPrefs.Save();
}

// ===== OLD ITEM SYSTEM (kept for compatibility) =====

public void AddItem(ShopItemType type) {
    AddToInventory(type, 1);
}

public int GetCount(ShopItemType type) {
    return GetTotalOwned(type);
}

public bool UseItem(ShopItemType type) {
    if (type == ShopItemType.Empty) return false;
    // StatGem is refused here, so this call never removes it from the backpack.
    if (type == ShopItemType.StatGem) return false; // permanent upgrade, not consumable
    return RemoveFromInventory(type, 1);
}

// Save/Load
public void Save() {
    PlayerPrefs.Save();
}

public void Load() {
    int maxSlots = GetMaxBagSlots();
    for (int i = 0; i < maxSlots; i++) {
        ShopItemType type = GetBagSlotType(i);
        int count = GetBagSlotCount(i);
    }
}
}
