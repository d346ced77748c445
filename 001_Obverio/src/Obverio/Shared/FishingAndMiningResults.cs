namespace Obverio.Shared;

// --- Mining ---

/// Wynik rozpoczęcia kopania.
public enum MineBegin { Ok, LowLevel, NoPickaxe }

/// Jak zakończyła się jedna próba wykopania rudy.
public enum MineOutcome { Ore, Miss, Full, NoPickaxe }

// --- Fishing ---

/// Wynik zarzucenia wędki.
public enum CastResult { Ok, NoRod, NoBait, Busy, NoWater }

/// Stan złowionej ryby.
public enum FishState { None, Live, Dead, Grilled }

/// Faza łowienia.
public enum FishingPhase { Idle, Waiting, Bite, Reeling, Caught, Escaped, TooLate }

/// Wynik zabicia żywej ryby.
public enum FishKillResult { Dead, Escaped, Bait, NotLive, Full }

/// Wynik pieczenia ryby nad ogniskiem.
public enum FishGrillResult { Ok, FireOut, NotFish, NoFire, Full, TooFar }

/// Wynik zwijania żyłki.
public enum ReelResult { Caught, Nothing, Escaped, TooFast, Moved, NoSession, NoRod, Full }

/// Wynik rozpalenia ogniska.
public enum CampfirePlaceResult { Ok, NotCampfire, Already }
