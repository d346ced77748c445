namespace Obverio.Shared;

/// Rodzaj wzmocnienia.
public enum BoostKind
{
    None, GoldPickup, Drop, Exp, Attack, Defense, Intelligence, FishSight, Speed, PartyExp, AllLanguages,
}

/// Wynik użycia wzmocnienia.
public enum BoostResult { Ok, NotBoost, AlreadyActive }

/// Rodzaj buffa.
public enum BuffKind { None, Attack, Speed, Defense, Aura }

/// Wynik użycia słoja doświadczenia.
public enum ExpJarResult { Ok, NotJar, Activated, Deactivated, Drained, MaxLevel }

/// Co dało zdobyte doświadczenie.
[Flags]
public enum ExpGain
{
    /// <summary>
    /// Flag values must stay powers of two so a single gain can report both a milestone and a
    /// level-up.
    /// </summary>
    None = 0,
    Milestone = 1,
    LevelUp = 2,
}
