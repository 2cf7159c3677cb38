namespace PoltergeistPlus
{
    // The ghost abilities; NetSync sends one as a byte.
    public enum AbilityType
    {
        Stun,
        TurretOff,
        TurretBerserk,
        MineOff,
        MineDetonate,
        PlayerHeal,
        PlayerStamina,
    }
}
