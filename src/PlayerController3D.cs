/*
 * Holds the player's current move input behind a static Instance; ClearInput sets it back to zero.
 */
using UnityEngine;

public class PlayerController3D : MonoBehaviour
{
    public static PlayerController3D Instance { get; private set; }

    public Vector2 moveInput;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ClearInput()
    {
        moveInput = Vector2.zero;
    }
}
