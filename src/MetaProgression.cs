using System;
using UnityEngine;

// Account-wide progression: the character's credited level and the bag slot stack cap.
public class MetaProgression : MonoBehaviour {
    public static MetaProgression Instance { get; private set; }

    public int creditedLevel;
    public int consumableMaxStack = 5;
    public event Action<int> OnCreditedLevelChanged;

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    public int GetConsumableMaxStack() {
        return consumableMaxStack;
    }

    // Listeners hear only real changes.
    public void SetCreditedLevel(int level) {
        if (level == creditedLevel) return;
        creditedLevel = level;
        OnCreditedLevelChanged?.Invoke(level);
    }
}
