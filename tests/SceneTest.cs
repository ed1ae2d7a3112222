using UnityEngine;
using Xunit;

// The engine stand-in is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from a clean engine and prefs, with the example's scene loaded and one frame run.
public abstract class SceneTest
{
    protected const ShopItemType Potion = ShopItemType.HealthPotion;

    protected SceneTest()
    {
        EngineLoop.Reset();
        PlayerPrefs.DeleteAll();
        UnityEngine.Random.InitState(1);
        Program.LoadScene();
        EngineLoop.Step(Program.Frame);
    }

    protected static InventoryManager Inventory => InventoryManager.Instance;

    protected static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += Program.Frame)
            EngineLoop.Step(Program.Frame);
    }

    protected static string LastSound() => SFXManager.Instance.GetComponent<AudioSource>().lastClip.name;
}
