namespace Obverio.Shared;

/// Atrybut postaci.
public enum StatAttribute { Strength, Intelligence, Defense, Vitality }

/// Wynik zmiany nazwy postaci.
public enum RenameResult { Ok, NotItem, Invalid, Same, Taken, InGuild, InParty, HasFriends }
