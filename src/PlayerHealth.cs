using UnityEngine;

public class PlayerHealth : MonoBehaviour {
    // The local player's health, for items used from the bag.
    public static PlayerHealth Local { get; private set; }

    public float maxHealth = 100f;
    public float currentHealth = 100f;

    void Awake() {
        Local = this;
    }

    void OnDestroy() {
        if (Local == this) Local = null;
    }

    public void Heal(float amount, bool clampToMax) {
        currentHealth += amount;
        if (clampToMax) currentHealth = Mathf.Min(currentHealth, maxHealth);
    }
}
