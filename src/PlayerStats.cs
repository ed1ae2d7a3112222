/*
 * Counts favor XP from level-up card picks: each AddFavorXPFromCardSelection adds
 * favorXPPerCardSelection (1 by default), and only this class can set FavorXP.
 */
using UnityEngine;

public class PlayerStats : MonoBehaviour
{
    public static PlayerStats Instance { get; private set; }

    public int favorXPPerCardSelection = 1;
    public int FavorXP { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void AddFavorXPFromCardSelection()
    {
        FavorXP += favorXPPerCardSelection;
    }
}
