using UnityEngine;

// The cores (com) balance lives in PlayerPrefs under "cores".
public class ResourceManager : MonoBehaviour {
    public static ResourceManager Instance { get; private set; }

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    public void AddCores(int amount) {
        PlayerPrefs.SetInt("cores", PlayerPrefs.GetInt("cores", 0) + amount);
        PlayerPrefs.Save();
    }
}
