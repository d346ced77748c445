namespace Obverio.Shared;

/// Klasa postaci.
public enum ClassId { Warrior, Ninja, Mage, Necromancer }

/// Wynik wyboru gałęzi klasy.
public enum ClassChoiceResult { Ok, UnknownBranch, WrongBase, LowLevel, AlreadyChosen }

/// Atrybut postaci.
public enum StatAttribute { Strength, Intelligence, Defense, Vitality }

/// Wynik zmiany nazwy postaci.
public enum RenameResult { Ok, NotItem, Invalid, Same, Taken, InGuild, InParty, HasFriends }
