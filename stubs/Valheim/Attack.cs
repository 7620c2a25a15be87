// Stand-in for the game's Attack: a plain replacement written for the Birdheim example and tests.
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
}
