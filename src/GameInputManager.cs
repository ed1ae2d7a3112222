/*
 * Gives the game's screens one place to ask whether keys, gamepad buttons or the left mouse button
 * are held right now, and where the mouse is. Each property reads the device state anew on every
 * call, so nothing is cached between frames. Each one returns false, or Vector2.zero for the
 * position, when that device is absent, so callers need no null checks of their own.
 */
using UnityEngine;
using UnityEngine.InputSystem;

// One place that reads the keyboard, the gamepad and the mouse for the game's screens.
public class GameInputManager : MonoBehaviour
{
    public static GameInputManager Instance { get; private set; }

    public bool ShiftHeld => Keyboard.current != null && (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed);
    public bool SKeyHeld => Keyboard.current != null && Keyboard.current.sKey.isPressed;
    public bool GamepadLBHeld => Gamepad.current != null && Gamepad.current.leftShoulder.isPressed;
    public bool GamepadRBHeld => Gamepad.current != null && Gamepad.current.rightShoulder.isPressed;
    public bool GamepadXHeld => Gamepad.current != null && Gamepad.current.buttonWest.isPressed;
    public bool GamepadAHeld => Gamepad.current != null && Gamepad.current.buttonSouth.isPressed;
    public bool GamepadBHeld => Gamepad.current != null && Gamepad.current.buttonEast.isPressed;
    public bool MouseHeld => Mouse.current != null && Mouse.current.leftButton.isPressed;
    public Vector2 MousePosition => Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Only 1, 2 and 3 map to keys; 0, 4 to 9 and negative digits give false.
    /// </summary>
    public bool IsDigitKeyHeld(int digit)
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return false;
        switch (digit)
        {
            case 1: return keyboard.digit1Key.isPressed;
            case 2: return keyboard.digit2Key.isPressed;
            case 3: return keyboard.digit3Key.isPressed;
            default: return false;
        }
    }
}
