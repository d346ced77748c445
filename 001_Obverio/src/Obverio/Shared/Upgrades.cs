namespace Obverio.Shared;

/// Wynik zaklinania przedmiotu.
public enum EnchantResult { Ok, NotTool, NotGear, NoBonuses, Full }

/// Wynik osadzania kamienia.
public enum SocketResult { Ok, NotTool, NotGear, NoFreeSocket, NotRefinable, MaxSockets, WrongGem }

/// Wynik powiązania przedmiotu.
public enum LinkResult { Ok, NoLens, NotGear }

/// Wynik ulepszenia u kowala.
public enum UpgradeOutcome { Nothing, MaxLevel, NoGold, NoMaterial, Success, Failed }
