using UnityEngine;

public class ExperienceSystem : MonoBehaviour
{
    public static ExperienceSystem Instance { get; private set; }

    public int CurrentLevel { get; private set; } = 1;
    public int PendingLevelUps { get; private set; }
    public int XPRequiredForNextLevel => 100 * CurrentLevel;

    private int currentXP;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Each threshold crossed is one pending level-up. While the game is paused (the level-up screen
    /// is open, e.g. XP from a skip) they only queue, and LevelUpUI.Hide processes them.
    /// </summary>
    public void AddXPDirect(int amount)
    {
        if (amount <= 0) return;
        currentXP += amount;
        bool leveled = false;
        while (currentXP >= XPRequiredForNextLevel)
        {
            currentXP -= XPRequiredForNextLevel;
            CurrentLevel++;
            PendingLevelUps++;
            leveled = true;
        }
        if (leveled && Time.timeScale > 0f)
            ProcessNextPendingLevelUp();
    }

    public void ProcessNextPendingLevelUp()
    {
        if (PendingLevelUps <= 0) return;
        PendingLevelUps--;
        if (AttackSlotManager.Instance != null)
            AttackSlotManager.Instance.RollLevelUpChoices();
    }
}
