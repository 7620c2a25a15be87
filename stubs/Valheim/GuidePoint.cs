// Stand-in for the game's GuidePoint: a plain replacement written for the Birdheim example and tests.
using UnityEngine;

public class GuidePoint : MonoBehaviour
{
    public Raven.RavenText m_text = new Raven.RavenText();

    public void Start()
    {
        m_text.m_static = true;
        m_text.m_guidePoint = this;
        Raven.RegisterStaticText(m_text);
    }

    public void OnDestroy() => Raven.UnregisterStaticText(m_text);
}
