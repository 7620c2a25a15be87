// Stand-in for the game's EnvSetup: a plain stand-in (one kind of weather and what it does to the player).
using System;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight = true;
    public float m_windMin;
    public float m_windMax = 0.5f;
    public float m_rainCloudAlpha;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
