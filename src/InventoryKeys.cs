using System;
using System.Text;

public static class InventoryKeys {
    // Server keys are snake_case ("health_potion", "bag_tier2"). Unknown keys, numbers and "empty"
    // give Empty, which the callers skip.
    public static ShopItemType FromServerKey(string key) {
        if (string.IsNullOrEmpty(key)) return ShopItemType.Empty;
        var name = new StringBuilder();
        foreach (string part in key.Split('_')) {
            if (part.Length == 0) continue;
            name.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1).ToLowerInvariant());
        }
        foreach (ShopItemType t in Enum.GetValues(typeof(ShopItemType))) {
            if (t.ToString() == name.ToString()) return t;
        }
        return ShopItemType.Empty;
    }
}
