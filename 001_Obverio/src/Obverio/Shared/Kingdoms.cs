namespace Obverio.Shared;

/// Królestwo.
public enum KingdomId { Yellow, Red, Blue, Black }

/// Wynik zmiany królestwa.
public enum KingdomChangeResult { Ok, NotItem, Same, Unknown, InGuild, InParty }

