// Stand-in for the game server's client. No server is reached: the bag layout that a save sends is
// kept as the server's copy, so a run or a test can read it back and restore from it.
using System;
using System.Threading.Tasks;

public static class SupabaseClient
{
    [Serializable]
    public class InventoryEntry
    {
        public string item;
        public int count;
        public string tender;
    }

    public static string ServerBagLayoutJson { get; private set; }

    public static Task SaveBagLayoutAsync(string json)
    {
        ServerBagLayoutJson = json;
        return Task.CompletedTask;
    }
}
