using System;
using System.Collections.Generic;
using UnityEngine;

namespace Birdheim;

/// <summary>
///     Plays the bird's noise without its delay and fades each crow caw out once it has run to its end.
/// </summary>
internal sealed class CawCut : MonoBehaviour
{
    private ZSFX m_sfx;
    private AudioSource m_source;
    public int Caws = 1;

    /// <summary>Where each crow caw starts to fade, for a single caw and for more than one.</summary>
    private static readonly Dictionary<string, (float First, float Later)> s_ends = new()
    {
        ["craw1"] = (0.8f, 1.5f),
        ["craw2"] = (0.85f, 1.6f),
        ["craw3"] = (0.7f, 1.4f),
        ["craw4"] = (0.85f, 1.55f),
        ["craw5"] = (0.68f, 1.4f)
    };

    /// <summary>
    ///     Clips that are taken out of the bird's noise.
    /// </summary>
    private static readonly HashSet<string> s_droppedClips = new()
    {
        "seagull3"
    };

    public static void Call(RandomFlyingBird bird, Transform at, int caws)
    {
        foreach (var obj in bird.m_randomNoise.Create(at.position, Quaternion.identity, at, 1f, -1, new ZDOID()))
            foreach (var sfx in obj.GetComponentsInChildren<ZSFX>())
            {
                // Otherwise the caw waits out its delay before it plays.
                sfx.m_delay = 0;

                var clips = Array.FindAll(sfx.m_audioClips, clip => clip != null && !s_droppedClips.Contains(clip.name));
                if (clips.Length != 0)
                    sfx.m_audioClips = clips;

                if (caws > 0)
                    sfx.gameObject.AddComponent<CawCut>().Caws = caws;
            }
    }

    private void Awake()
    {
        m_sfx = GetComponent<ZSFX>();
        m_source = GetComponent<AudioSource>();
    }

    private void Update()
    {
        if (m_sfx == null || m_source == null || m_source.clip == null)
        {
            Destroy(this);
            return;
        }

        if (!m_source.isPlaying)
            return;

        // A clip without a known end plays out on its own.
        if (!s_ends.TryGetValue(m_source.clip.name, out var end))
        {
            Destroy(this);
            return;
        }

        if (m_source.time < (Caws <= 1 ? end.First : end.Later) - 0.05f)
            return;

        m_sfx.m_fadeOutDuration = 0.08f;
        m_sfx.FadeOut();
        Destroy(this);
    }
}
