/*
 * Shows one dialog for whichever guild offer is pending, where a successor handover takes
 * precedence over a join invite, and counts down a visible deadline. _Ready builds the window and
 * both buttons once and hides it. _Process runs every frame: it detects a new offer, restarts the
 * timer and refreshes the title, the note and the decline button's countdown. Button presses go
 * through Answer to the guild service.
 */
using Godot;

/// <summary>
/// Einladungsdialog — erscheint bei einer eingehenden Gildeneinladung oder einem
/// Nachfolger-Angebot, Annahme/Ablehnung mit einer sichtbaren Frist.
/// </summary>
public partial class GuildInviteWindow : PaintedWindow
{
	Button _accept, _decline;
	Label _note, _title;
	GuildInvite _shown;
	/// <summary>
	/// Seconds left for the offer being shown. It is reset to GuildConfig.InviteSeconds whenever a
	/// different offer object appears.
	/// </summary>
	float _left;

	public override void _Ready()
	{
		Build(         "res://assets/ui/death/window.png",
			new Vector2(390, 485), new Vector2(1225, 525), 0.32f);
		GrowVertical = GrowDirection.End;
		OffsetTop = 118; OffsetBottom = 118;

		_title = Title(TKeys.Tr("GUILD_TITLE"), 775, 508, 380, 62, 11, false);
		_accept = Hot(Holder, 610, 630, 785, 105, TKeys.Tr("GUILD_ACCEPT"), 13, false);
		_accept.Pressed += () => Answer(true);
		_decline = Hot(Holder, 610, 765, 785, 105, TKeys.Tr("GUILD_DECLINE"), 13, false);
		_decline.Pressed += () => Answer(false);
		_note = Text(Holder, "", 500, 905, 990, 66, 8, Muted, HorizontalAlignment.Center);
		_note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_note.ClipText = false;

		Visible = false;
		// Test-Hook: OBVERIO_GUILDINVITE=<Gildename> simuliert eine Einladung
		string guild = DebugEnv.Get("OBVERIO_GUILDINVITE");
		if (guild.Length > 0) LocalGuildService.SimulateInvite("Drachen", guild);
	}

	/// <summary>Eine laufende Nachfolgersuche hat Vorrang vor einer Beitrittseinladung.</summary>
	static GuildInvite Current => GameSession.Guild.PendingHandover
		?? GameSession.Guild.PendingInvite;

	static void Answer(bool accept)
	{
		var service = GameSession.GuildService;
		// Checks the handover first, matching the precedence in Current, so a button always
		// answers the offer the dialog is showing.
		if (GameSession.Guild.PendingHandover != null) service.AnswerSuccessor(accept);
		else if (accept) service.AcceptInvite();
		else             service.DeclineInvite();
	}

	public override void _Process(double delta)
	{
		var invite = Current;
		// Compares by reference, so a fresh invite object restarts the countdown even if its
		// sender and guild are the same. A null offer also clears _shown, so a later offer starts
		// with a full timer.
		if (!ReferenceEquals(invite, _shown))
		{
			_shown = invite;
			_left = GuildConfig.InviteSeconds;
		}
		if (invite == null) { Visible = false; return; }

		_left -= (float)delta;
		Visible = true;
		bool successor = GameSession.Guild.PendingHandover != null;
		_title.Text = TKeys.Tr(successor ? "GUILD_SUCCESSOR" : "GUILD_TITLE");
		_note.Text = (successor ? TKeys.Tr("GUILD_SUCCESSOR_FROM")
			: TKeys.Tr("GUILD_INVITED_BY")) + $" {invite.From}: {invite.GuildName}";
		// Rounds up and clamps at zero. For example, 4.2 seconds left shows "(5 s)", and negative
		// time shows "(0 s)".
		_decline.Text = TKeys.Tr("GUILD_DECLINE") + $"  ({Mathf.Max(0, Mathf.CeilToInt(_left))} s)";
	}
}
