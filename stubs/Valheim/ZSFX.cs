// Stand-in for the game's ZSFX: a plain stand-in (a sound effect: picks one of its clips with random pitch and volume, plays it after a delay, can fade out).
using UnityEngine;

/// <summary>
/// Plays an AudioSource once, after a delay drawn in Awake, with a random clip, pitch and volume;
/// FadeOut lowers the volume linearly from that level over m_fadeOutDuration, then stops it.
/// </summary>
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minDelay;
    public float m_maxDelay;
    public float m_delay;
    public float m_fadeOutDuration;
    public string m_closedCaptionToken = "";
    public string m_secondaryCaptionToken = "";

    public AudioSource m_audioSource;
    public float m_baseVolume = 1f;
    public bool m_fadingOut;
    public float m_fadeOutTimer;
    public bool m_started;

    public void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        if (m_audioSource == null) return;
        m_delay = Random.Range(m_minDelay, m_maxDelay);
    }

    public void Update()
    {
        if (m_audioSource == null) return;
        if (!m_started && m_playOnAwake)
        {
            m_delay -= Time.deltaTime;
            if (m_delay <= 0f) Play();
        }
        if (m_fadingOut)
        {
            m_fadeOutTimer += Time.deltaTime;
            float left = m_fadeOutDuration > 0f ? 1f - m_fadeOutTimer / m_fadeOutDuration : 0f;
            m_audioSource.volume = m_baseVolume * Mathf.Max(0f, left);
            if (left <= 0f)
            {
                m_audioSource.Stop();
                m_fadingOut = false;
            }
        }
    }

    public void Play()
    {
        m_started = true;
        if (m_audioSource == null) return;
        if (m_audioClips != null && m_audioClips.Length > 0)
            m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = Random.Range(m_minPitch, m_maxPitch);
        m_baseVolume = Random.Range(m_minVol, m_maxVol);
        m_audioSource.volume = m_baseVolume;
        m_audioSource.Play();
    }

    public void Stop()
    {
        if (m_audioSource != null) m_audioSource.Stop();
    }

    public bool IsPlaying() => m_audioSource != null && m_audioSource.isPlaying;

    public void FadeOut()
    {
        if (m_fadingOut) return;
        m_fadingOut = true;
        m_fadeOutTimer = 0f;
    }
}
