/*
 * Plays one-shot sound effects by enum name: each Play loads the clip afresh from Resources and
 * plays it at the given volume on the AudioSource added in Awake, and a missing clip is skipped
 * without error.
 */
using UnityEngine;

public enum SFXType {
    Equip,
    UseItem,
    UIConfirm,
    UIClick,
    LevelUp,
}

// Plays the clip at Resources/SFX/<type> through an AudioSource on this object.
public class SFXManager : MonoBehaviour {
    public static SFXManager Instance { get; private set; }

    AudioSource source;

    void Awake() {
        Instance = this;
        source = gameObject.AddComponent<AudioSource>();
    }

    void OnDestroy() {
        if (Instance == this) Instance = null;
    }

    public void Play(SFXType type, float volume) {
        AudioClip clip = Resources.Load<AudioClip>("SFX/" + type);
        if (clip != null) source.PlayOneShot(clip, volume);
    }
}
