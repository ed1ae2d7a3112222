using UnityEngine;

// Tuning values. The defaults are the fallbacks that the callers use when no config is loaded.
public class GameBalanceConfig : MonoBehaviour {
    public static GameBalanceConfig Instance { get; private set; }

    public int potionSellPrice = 200;
    public int inventoryMaxPerType = 99;
    public bool bagSlotTestMode = false;
    public float potionHealAmount = 50f;
    public int maxPerkStacks = 10;
    public float skipXPPercent = 0.10f;

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }
}
