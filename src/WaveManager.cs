/*
 * Holds the current wave number, starting at 0 and settable by any caller, behind a static
 * Instance.
 */
using UnityEngine;

public class WaveManager : MonoBehaviour {
    public static WaveManager Instance { get; private set; }

    public int CurrentWave { get; set; }

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }
}
