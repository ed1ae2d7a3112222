using System.Collections.Generic;
using UnityEngine;

// Each system pauses under its own reason; time runs only while no reason is held.
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance { get; private set; }

    private readonly List<string> reasons = new List<string>();

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void PushPause(string reason)
    {
        reasons.Add(reason);
        Time.timeScale = 0f;
    }

    public void PopPause(string reason)
    {
        reasons.Remove(reason);
        Time.timeScale = reasons.Count > 0 ? 0f : 1f;
    }
}
