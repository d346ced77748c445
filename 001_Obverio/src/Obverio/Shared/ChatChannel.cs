namespace Obverio.Shared;

/// Kanał czatu.
public enum ChatChannel { Normal, Kingdom, Guild, Party, Gm, King }

/// Rodzaj wiadomości czatu.
public enum ChatKind { Normal, System }
