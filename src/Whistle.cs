using System.Collections.Generic;
using UnityEngine;

namespace Birdheim;

/// <summary>
/// The player's whistle to the bird: a short call made here, one tune for each meaning, played at the player
/// and sent to the other machines so that they hear it too.
/// </summary>
internal static class Whistle
{
    public enum Call { Come, Shoulder, Away }

    private const string Rpc = "Birdheim_Whistle";
    private const int Rate = 44100;

    private static ZRoutedRpc s_registeredOn;
    private static readonly Dictionary<Call, AudioClip> s_clips = new Dictionary<Call, AudioClip>();

    // Every frame: once per routed RPC system.
    public static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == s_registeredOn)
        {
            return;
        }

        rpc.m_functions[Rpc.GetStableHashCode()] = new RoutedMethod<Vector3, int>(Heard);
        s_registeredOn = rpc;
    }

    public static void Blow(Player player, Call call)
    {
        if (player == null)
        {
            return;
        }

        Vector3 at = player.transform.position + Vector3.up * 1.6f;
        Play(at, call);
        if (ZRoutedRpc.instance != null && ZNet.instance != null && ZNet.instance.GetPeerConnections() > 0)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, at, (int)call);
        }
    }

    // Another player's whistle; never one's own, which has already played.
    private static void Heard(long sender, Vector3 at, int call)
    {
        if (sender != ZDOMan.GetSessionID())
        {
            Play(at, (Call)call);
        }
    }

    private static void Play(Vector3 at, Call call)
    {
        AudioClip clip = Clip(call);
        GameObject go = new GameObject("Birdheim_Whistle");
        go.transform.position = at;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 3f;
        source.maxDistance = 50f;
        source.volume = 0.6f;
        source.Play();
        Object.Destroy(go, clip.length + 0.1f);
        BirdheimPlugin.Log.LogInfo($"whistle: {call}");
    }

    // The tunes, made once: two rising notes to call the bird in, one rising to the shoulder, one falling to send it off.
    private static AudioClip Clip(Call call)
    {
        if (s_clips.TryGetValue(call, out AudioClip clip) && clip != null)
        {
            return clip;
        }

        (float from, float to, float seconds)[] notes = call switch
        {
            Call.Come => new[] { (1700f, 2300f, 0.16f), (1900f, 2900f, 0.26f) },
            Call.Shoulder => new[] { (1600f, 2700f, 0.32f) },
            _ => new[] { (2700f, 1500f, 0.36f) },
        };

        List<float> samples = new List<float>();
        foreach ((float from, float to, float seconds) in notes)
        {
            int count = (int)(seconds * Rate);
            double phase = 0.0;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)count;
                phase += 2.0 * Mathf.PI * Mathf.Lerp(from, to, t) / Rate;
                float envelope = Mathf.Min(1f, t * 12f) * Mathf.Min(1f, (1f - t) * 8f);
                samples.Add((float)System.Math.Sin(phase) * envelope * 0.8f);
            }

            samples.AddRange(new float[(int)(0.04f * Rate)]);
        }

        clip = AudioClip.Create("Birdheim_Whistle_" + call, samples.Count, 1, Rate, false);
        clip.SetData(samples.ToArray(), 0);
        return s_clips[call] = clip;
    }

    public static void Unload()
    {
        if (s_registeredOn != null && s_registeredOn == ZRoutedRpc.instance)
        {
            s_registeredOn.m_functions.Remove(Rpc.GetStableHashCode());
        }

        s_registeredOn = null;
        foreach (AudioClip clip in s_clips.Values)
        {
            if (clip != null)
            {
                Object.Destroy(clip);
            }
        }

        s_clips.Clear();
    }
}
