// Stand-in for the sign-in service's wallet manager. Nobody is signed in until a caller sets
// IsAuthenticated.
using UnityEngine;

public class WalletManager : MonoBehaviour {
    public static WalletManager Instance { get; private set; }

    public bool IsAuthenticated { get; set; }

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }
}
