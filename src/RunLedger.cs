/*
 * Keeps an in-order list of token drops, each with its wave, amount and source; entries only ever
 * grow while this component lives.
 */
using System.Collections.Generic;
using UnityEngine;

// Token drops of the current run, in order, for the run-history Rewards tab.
public class RunLedger : MonoBehaviour {
    public static RunLedger Instance { get; private set; }

    public class TokenDrop {
        public int wave;
        public int amount;
        public string source;
    }

    readonly List<TokenDrop> entries = new List<TokenDrop>();
    /// <summary>
    /// Hands out the list itself as read-only rather than a copy, so callers see drops logged
    /// later.
    /// </summary>
    public IReadOnlyList<TokenDrop> Entries => entries;

    void Awake() {
        Instance = this;
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    public void LogTokenDrop(int wave, int amount, string source) {
        entries.Add(new TokenDrop { wave = wave, amount = amount, source = source });
    }
}
