using System;

/// <summary>
/// Der "Nachfolger festlegen"-Modus: nach Benutzung des Gegenstands wählt der Chef per Klick
/// ein Gildenmitglied als Nachfolger.
/// </summary>
public static class GuildSuccessorPick
{
	/// <summary>Der Inventar-Slot des "Nachfolger festlegen"-Gegenstands im Zielauswahlmodus.</summary>
	public static int PendingIndex { get; private set; } = -1;

	public static bool Pending => PendingIndex >= 0;
	public static event Action Changed;

	/// <summary>Der Gegenstand wurde benutzt — sichtbarer Zielauswahl-Modus bis zum Klick.</summary>
	public static void Begin(int index)
	{
		// Outside a guild the mode is never entered; a chat notice appears instead and listeners
		// are not told of a change.
		if (!GameSession.Guild.InGuild)
		{
			GameSession.Chat.AddSystem(TKeys.Tr("GUILD_NOT_IN"));
			return;
		}
		PendingIndex = index;
		Changed?.Invoke();
	}

	public static void Cancel()
	{
		// Returning early keeps Changed from firing when nothing was pending.
		if (!Pending) return;
		PendingIndex = -1;
		Changed?.Invoke();
	}

	/// <summary>Der angeklickte Gildenmitglied-Eintrag ist das gewählte Ziel.</summary>
	public static void Choose(string memberName)
	{
		if (!Pending) return;
		// The slot is read before being cleared, because StartSuccessor needs it while Pending
		// must already be false when listeners run.
		int index = PendingIndex;
		PendingIndex = -1;
		GameSession.GuildService.StartSuccessor(memberName, index);
		Changed?.Invoke();
	}
}
