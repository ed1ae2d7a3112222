/// <summary>
/// Item kinds, quest sample kinds and pickup outcomes; Empty is 0, the value a default ShopItemType
/// takes.
/// </summary>
public enum ShopItemType {
    Empty,
    HealthPotion,
    PureWater,
    StatGem,
    StarterBag,
    BagTier2,
    BagTier3,
    BagTier4,
}

public enum QuestSampleType {
    Common,
    Rare,
    Lifetime,
}

public enum PickupResult {
    Failed,
    AddedToBag,
    AutoSold,
}
