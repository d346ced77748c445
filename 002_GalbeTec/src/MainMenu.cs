using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obverio.Shared;
using Godot;

public partial class MainMenu : Control
{
	private const string GameScenePath = "res://scenes/KingdomSelect.tscn";

	private const string SettingsScenePath = "res://scenes/SettingsMenu.tscn";

	private Button _startButton;

	private HBoxContainer _accountBar;

	private Label _accountLabel;

	private List<Button> _buttons = new List<Button>();

	/// <summary>
	/// Net count of open Block(true) calls; buttons stay disabled while it is above zero.
	/// </summary>
	private int _blocking;

	private TextureRect _logo;

	private Control _menu;

	// Login artwork behind the menu, dimmed, with the logo across the top.
	private void BuildBackdrop()
	{
		GetNode<Control>("Background").Visible = false;
		GetNodeOrNull<Control>("Center/Box/Title")?.Hide();
		Vector2 size = GetViewportRect().Size;
		var bg = new TextureRect
		{
			Texture = GD.Load<Texture2D>("res://assets/ui/login/background.jpg"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(bg);
		// Index 0 puts the artwork behind every scene-authored child; the dim layer at index 1
		// then sits between artwork and menu.
		MoveChild(bg, 0);
		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.28f), MouseFilter = MouseFilterEnum.Ignore };
		dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(dim);
		MoveChild(dim, 1);
		_logo = new TextureRect
		{
			Texture = GD.Load<Texture2D>("res://assets/ui/login/logo.jpg"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore,
			// Additive: the JPG's black backing goes transparent and Obverio's yellow
			// glow floats over the montage rather than sitting in a box.
			Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
			ZIndex = 80
		};
		_logo.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
		// Pull the logo up by 2% of the viewport height and let it reach down to 30%; on a
		// 1080-pixel viewport that is about -22 to 324.
		_logo.OffsetTop = -size.Y * 0.02f;
		_logo.OffsetBottom = size.Y * 0.30f;
		AddChild(_logo);
		// The menu lives in Center, which holds its own height, so the preset's
		// anchor ratio is dead space below the logo. Re-seat it under the logo.
		_menu = GetNode<Control>("Center");
		_menu.OffsetTop = size.Y * 0.2f;
	}

	public override void _Ready()
	{
		// Debug-only class art bake.
		if (DebugEnv.Get("OBVERIO_BAKECLASSES").Length > 0)
		{
			ClassBaker.Run(this);
			return;
		}
		BuildBackdrop();
		bool willIntro = IntroVideo.ShouldPlay && !GameSession.ReturnToCharacters
			&& DebugEnv.Get("OBVERIO_SHOWCHARS") != "1"
			&& DebugEnv.Get("OBVERIO_SHOWSERVER") != "1";
		if (!willIntro)
		{
			Sfx.PlayMenuMusic();
		}
		AddChild(new MuteButton());
		var settings = new SettingsButton();
		settings.Opened += OnSettingsPressed;
		AddChild(settings);
		_startButton = GetNode<Button>("%StartButton");
		_startButton.Pressed += OnStartPressed;
		AddContinueButton(_startButton);
		var settingsButton = GetNode<Button>("%SettingsButton");
		var quitButton = GetNode<Button>("%QuitButton");
		// Settings is moved to the slot Quit held, which pushes Quit down one place so it stays
		// last.
		settingsButton.GetParent().MoveChild(settingsButton, quitButton.GetIndex());
		settingsButton.Pressed += OnSettingsPressed;
		quitButton.Pressed += OnQuitPressed;
		(GetNodeOrNull<Button>("ContinueButton") ?? _startButton).GrabFocus();
		BuildAccountBar();
		// Return alone is not intent — it also fires when a login just failed.
		bool wantsChars = GameSession.ReturnToCharacters && (Online.Wanted || !ServerClient.Enabled);
		// Cleared right away so the flag applies to this one entry and a later visit to the title
		// screen starts the normal flow.
		GameSession.ReturnToCharacters = false;
		if (wantsChars || DebugEnv.Get("OBVERIO_SHOWCHARS") == "1")
		{
			UpdateAccountBar();
			// Deferred so the character screen is added after _Ready finishes building the menu.
			Callable.From(ShowCharacters).CallDeferred();
			return;
		}
		if (DebugEnv.Get("OBVERIO_SHOWSERVER") == "1")
		{
			GameSession.ServerName = "Obverio";
			// Six entries, one per channel 1 to 6, the same range ChannelSwitcher accepts.
			GameSession.ChannelPlayers = new[] { 12, 0, 87, 119, 45, 130 };
			Callable.From(ShowServerSelect).CallDeferred();
			return;
		}
		// The central column needs a server + account — hidden until we know
		// them. Without a server it stays visible.
		_menu.Visible = !ServerClient.Enabled;
		// Captured after AddContinueButton so Block also covers the continue button;
		// RefreshContinueButton must rebuild it when that button is replaced.
		_buttons = FindChildren("*", "Button", true, false).OfType<Button>().ToList();
		if (willIntro)
		{
			var intro = new IntroVideo();
			Block(true);
			AddChild(intro);
			intro.Done += () =>
			{
				Block(false);
				Sfx.PlayMenuMusic();
				BeginStartFlow();
			};
		}
		else
		{
			BeginStartFlow();
		}
	}

	void BeginStartFlow()
	{
		// The intro can finish after the scene was left; adding children to a detached node would
		// do nothing visible.
		if (!IsInsideTree())
		{
			return;
		}
		if (UpdateService.Enabled)
		{
			var update = new UpdateScreen();
			Block(true);
			AddChild(update);
			update.TreeExited += () =>
			{
				Block(false);
				ShowLogin();
			};
		}
		else
		{
			ShowLogin();
		}
	}

	void ShowLogin()
	{
		UpdateAccountBar();
		// The account bar is refreshed first, even when the menu has already left the tree.
		if (!IsInsideTree()) return;
		if (!ServerClient.Enabled)
		{
			AfterLogin();
			return;
		}
		// The whole central column — title, buttons, version — goes with login.
		_menu.Visible = false;
		// Not awaited; it runs on across frames and checks IsInsideTree after each await.
		ResumeOrShowLoginAsync();
	}

	// One stored-token check at startup, not per screen: a valid saved session
	// goes straight to server select; login shows only when it fails for any reason.
	async Task ResumeOrShowLoginAsync()
	{
		Block(true);
		string notice = "";
		var outcome = await ServerClient.ResumeAsync();
		// Every await can outlive the scene, so tree membership is rechecked before touching
		// nodes.
		if (!IsInsideTree()) return;
		if (outcome == ResumeOutcome.Valid)
		{
			// Server status and the save sync come before the server list.
			await ServerClient.FetchStatusAsync();
			await SaveGame.SyncAfterLoginAsync();
			if (!IsInsideTree()) return;
			// The Block(true) above is only released on the valid path; the else path releases it
			// in login.Finished, so the counter stays balanced.
			Block(false);
			UpdateAccountBar();
			ShowServerSelect();
			return;
		}
		if (outcome == ResumeOutcome.Invalid)
		{
			notice = "LOGIN_SESSION_EXPIRED";
		}
		else if (outcome == ResumeOutcome.NoConnection)
		{
			notice = "LOGIN_NO_CONNECTION";
		}
		var login = new LoginScreen { Notice = notice };
		AddChild(login);
		login.Finished += () =>
		{
			Block(false);
			UpdateAccountBar();
			if (Online.Wanted)
			{
				ShowServerSelect();
			}
			else if (ServerClient.OfflineAllowed)
			{
				AfterLogin();
			}
			else
			{
				// Neither online nor offline play is possible, so the form comes back.
				ShowLogin();
			}
		};
	}

	void ShowServerSelect()
	{
		var servers = new ServerSelectScreen();
		// The server list hides the logo and every exit path must show it again.
		_logo.Visible = false;
		Block(true);
		AddChild(servers);
		servers.Entered += () =>
		{
			_logo.Visible = true;
			Block(false);
			AfterLogin();
		};
		servers.LoggedOut += () =>
		{
			_logo.Visible = true;
			Block(false);
			RefreshContinueButton();
			UpdateAccountBar();
			ShowLogin();
		};
	}

	void AfterLogin()
	{
		UpdateAccountBar();
		string online = DebugEnv.Get("OBVERIO_ONLINE");
		// Automated entry needs all three colon-separated fields to parse, as
		// "Class:Kingdom:Name"; anything else falls back to the character screen.
		if (online != null && online.Length > 0 && Online.Wanted)
		{
			string[] f = online.Split(':');
			if (f.Length == 3
				&& Enum.TryParse(f[0], true, out ClassId cls)
				&& Enum.TryParse(f[1], true, out KingdomId kingdom))
			{
				CreateRequest automated = new CreateRequest
				{
					Name = f[2],
					Class = cls,
					Kingdom = kingdom
				};
				EnterOnlineAsync(automated);
				return;
			}
		}
		ShowCharacters();
	}

	void ShowCharacters()
	{
		_menu.Visible = false;
		var screen = new CharacterScreen();
		AddChild(screen);
		screen.BackRequested += () =>
		{
			// Return target follows the server choice.
			if (Online.Wanted)
			{
				ShowServerSelect();
			}
			else if (ServerClient.Enabled)
			{
				ShowLogin();
			}
			else
			{
				GetTree().Quit();
			}
		};
	}

	// Counted, not boolean: the intro plays while ShowLogin's fetches are already
	// in flight, so a sibling request finishing must not unlock a buffering screen.
	void Block(bool on)
	{
		_blocking += on ? 1 : -1;
		// Mute and settings stay usable while blocked; freed buttons in the cached list are
		// skipped.
		foreach (Button b in _buttons.Where(b => GodotObject.IsInstanceValid(b) && !(b is MuteButton) && !(b is SettingsButton)))
		{
			b.Disabled = _blocking > 0;
		}
	}

	// A visible "who am I" plus Logout, shown only while an Obverio session exists —
	// quitting keeps it, Logout clears it and drops back to the login form.
	void BuildAccountBar()
	{
		_accountBar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, Visible = false };
		// A 16-pixel margin from the bottom and a 64-pixel band hold the 44-pixel logout button.
		_accountBar.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide, LayoutPresetMode.KeepSize, 16);
		_accountBar.OffsetTop = -64;
		_accountBar.AddThemeConstantOverride("separation", 12);
		_accountLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
		_accountBar.AddChild(_accountLabel);
		var logout = new Button
		{
			Text = TKeys.Tr("LOGIN_LOGOUT"),
			CustomMinimumSize = new Vector2(0, 44),
			FocusMode = FocusModeEnum.None,
		};
		UiStyle.Slot(logout);
		logout.Pressed += async () =>
		{
			await ServerClient.LogoutAsync();
			RefreshContinueButton();
			UpdateAccountBar();
			ShowLogin();
		};
		_accountBar.AddChild(logout);
		AddChild(_accountBar);
	}

	void UpdateAccountBar()
	{
		AccountState account = GameSession.Account;
		_accountBar.Visible = account.LoggedIn;
		_accountLabel.Text = account.LoggedIn ? TKeys.Tr("LOGIN_AS") + ": " + account.Name : "";
	}

	void AddContinueButton(Button startButton)
	{
		string summary = SaveGame.Describe();
		if (summary == null)
		{
			return;
		}
		// UseInstantiation and Scripts make the copy look and behave like Start; Pressed is wired
		// separately to Continue.
		var button = (Button)startButton.Duplicate((int)(DuplicateFlags.Signals | DuplicateFlags.Groups | DuplicateFlags.Scripts | DuplicateFlags.UseInstantiation));
		button.Name = "ContinueButton";
		// The copy would otherwise claim the same unique name, clashing with %StartButton.
		button.UniqueNameInOwner = false;
		button.Text = TKeys.Tr("MENU_CONTINUE") + "  (" + summary + ")";
		button.Pressed += OnContinuePressed;
		startButton.GetParent().AddChild(button);
		// Inserting at Start's index places Continue directly above it.
		startButton.GetParent().MoveChild(button, startButton.GetIndex());
	}

	void RefreshContinueButton()
	{
		// Freed immediately so the fresh button can reuse the name ContinueButton in the same
		// frame.
		FindChild("ContinueButton", true, false)?.Free();
		AddContinueButton(_startButton);
		_buttons = FindChildren("*", "Button", true, false).OfType<Button>().ToList();
		(GetNodeOrNull<Button>("ContinueButton") ?? _startButton).GrabFocus();
	}

	async void EnterOnlineAsync(CreateRequest create)
	{
		Block(true);
		_accountLabel.Text = TKeys.Tr("ONLINE_CONNECTING");
		LoadingOverlay.Show(false, 45f);
		string error = await Online.EnterAsync(create);
		// Released before checking the result, so the buttons unlock on failure and the error
		// stays readable.
		Block(false);
		// Success loads the map.
		if (error == null)
		{
			GetTree().ChangeSceneToFile(GameSession.MapScenePath);
			return;
		}
		LoadingOverlay.Hide();
		UpdateAccountBar();
		// The error is written after UpdateAccountBar so it is not overwritten by the name.
		_accountLabel.Text = Online.ErrorText(error);
	}

	void OnContinuePressed()
	{
		if (Online.Wanted)
		{
			// A null request resumes an existing online character rather than creating one.
			EnterOnlineAsync(null);
			return;
		}
		if (SaveGame.Load())
		{
			LoadingOverlay.Show(false, 45f);
			GetTree().ChangeSceneToFile(GameSession.MapScenePath);
		}
	}

	void OnStartPressed()
	{
		GetTree().ChangeSceneToFile(GameScenePath);
	}

	void OnSettingsPressed()
	{
		GetTree().ChangeSceneToFile(SettingsScenePath);
	}

	void OnQuitPressed()
	{
		GetTree().Quit();
	}
}
