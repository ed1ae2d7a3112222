using UnityEngine;

public class TreeHealth : MonoBehaviour {
    public static TreeHealth Instance { get; private set; }

    public float maxHealth = 1000f;
    public float currentHealth = 1000f;

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    // A dead tree or one at full health takes no healing.
    public bool CanAcceptHealing() {
        return currentHealth > 0f && currentHealth < maxHealth;
    }

    public void Heal(float amount) {
        currentHealth = Mathf.Min(currentHealth + amount, maxHealth);
    }
}
