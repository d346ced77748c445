/*
 * Builds the doctor's dialog and keeps its labels and buttons in step with DoctorActions. _Ready
 * lays out every element at fixed coordinates, wires the give and reset buttons straight to
 * DoctorActions and subscribes Refresh to DoctorActions.Changed; _ExitTree removes that
 * subscription. While the window is visible, _Process also calls Refresh about once a second so
 * the wait countdown advances. Open shows the window, calls DoctorActions.Open, then refreshes
 * immediately.
 */
using Godot;

/// <summary>
/// Окно врача.
/// </summary>
public partial class DoctorWindow : PaintedWindow
{
	private const float Zoom = 0.5f;

	private Label _task, _progress, _reward, _status, _footer;
	private Label _itemName;
	private TextureRect _itemIcon;
	private Button _give, _reset;
	private double _refresh;

	public override void _Ready()
	{
		Build("res://assets/ui/dialog/window.png", P(27f, 48f), Z(1063f, 1907f), Zoom,
			Control.LayoutPreset.Center, false);

		// If Holder's first child is a TextureRect, it is forced to the full plate size with
		// IgnoreSize and Scale, so the texture stretches to exactly that size instead of its own.
		if (Holder.GetChild(0, false) is TextureRect plate)
		{
			plate.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
			plate.StretchMode = TextureRect.StretchModeEnum.Scale;
			plate.Size = Z(1063f, 1907f);
		}

		Title(TKeys.Tr("NPC_DOCTOR"), 390f, 62f, 380f, 75f);
		CloseButton(1018f, 80f, 56f, 56f);

		var image = new TextureRect
		{
			Texture = GD.Load<Texture2D>("res://assets/icons/person.svg"),
			Position = P(160f, 190f),
			Size = Z(150f, 150f),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			Modulate = Cream,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		Holder.AddChild(image);
		Text(Holder, TKeys.Tr("NPC_DOCTOR"), 370f, 180f, 650f, 72f, 16, Cream);
		Text(Holder, TKeys.Tr("DOCTOR_ENTRY"), 370f, 283f, 650f, 72f, 14, Gold);
		_task = Wrapped(190f, 420f, 790f, 260f, 12, Cream);

		_itemIcon = new TextureRect
		{
			Position = P(190f, 700f), Size = Z(120f, 120f),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		Holder.AddChild(_itemIcon);
		_itemName = Text(Holder, string.Empty, 330f, 700f, 650f, 120f, 13, Gold);
		_progress = Text(Holder, string.Empty, 190f, 850f, 790f, 70f, 14, Cream);
		_reward = Wrapped(190f, 930f, 790f, 100f, 12, Muted);
		_status = Wrapped(190f, 1050f, 790f, 150f, 13, Gold);

		_give = Hot(Holder, 190f, 1250f, 790f, 100f, TKeys.Tr("DOCTOR_GIVE"), 14, false);
		// These handlers change no labels themselves; the window updates only through Changed or
		// the once-a-second timer.
		_give.Pressed += DoctorActions.Give;
		_reset = Hot(Holder, 190f, 1408f, 790f, 100f, TKeys.Tr("DOCTOR_RESET"), 13, false);
		_reset.Pressed += DoctorActions.Reset;
		Hot(Holder, 190f, 1541f, 790f, 100f, TKeys.Tr("DIALOG_CLOSE"), 14, false).Pressed += Hide;

		_footer = Wrapped(170f, 1675f, 850f, 110f, 12, new Color("ffd24a"));
		_footer.HorizontalAlignment = HorizontalAlignment.Center;

		DoctorActions.Changed += Refresh;
	}

	public override void _ExitTree()
	{
		DoctorActions.Changed -= Refresh;
	}

	public override void _Process(double delta)
	{
		if (!Visible) return;
		// Frame time accumulates until it reaches 1.0 s; at 60 fps that is about every 60 frames,
		// and any overshoot is dropped on reset.
		if ((_refresh += delta) >= 1.0)
		{
			_refresh = 0;
			Refresh();
		}
	}

	public void Open()
	{
		Show();
		DoctorActions.Open();
		Refresh();
	}

	private Label Wrapped(float x, float y, float width, float height, int fontSize, Color color)
	{
		Label label = Text(Holder, string.Empty, x, y, width, height, fontSize, color);
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		label.ClipText = false;
		label.VerticalAlignment = VerticalAlignment.Top;
		return label;
	}

	private void Refresh()
	{
		// Changed can fire while the window is outside the tree or before _Ready has created the
		// labels, so Refresh does nothing then.
		if (!IsInsideTree() || _task == null) return;
		DoctorInfo info = DoctorActions.Info();
		ItemInfo item = ItemDatabase.Get(info.Item);
		// An id the item database doesn't know is shown as the raw id.
		string itemName = item != null ? TKeys.Tr(item.NameKey) : info.Item;
		_task.Text = string.Format(TKeys.Tr("DOCTOR_TASK"), itemName, info.Needed);
		_itemName.Text = $"{itemName}\n{GameSession.Inventory.CountOf(info.Item)}";
		_itemIcon.Texture = item != null ? ItemIcon.Load(item) : null;
		_progress.Text = string.Format(TKeys.Tr("DOCTOR_PROGRESS"), info.Count, info.Needed);
		_reward.Text = string.Format(TKeys.Tr("DOCTOR_REWARD"), info.BuffPercent,
			TKeys.Tr(TKeys.DoctorKind(info.BuffKind)));
		// The configured reset item is preferred; if it is unknown or none is held, "first_aid"
		// replaces it only when at least one is held, otherwise hasReset ends false.
		ItemInfo reset = ItemDatabase.Get(DoctorConfig.ResetItem);
		if (reset == null || GameSession.Inventory.CountOf(reset.Id) <= 0)
		{
			ItemInfo alt = ItemDatabase.Get("first_aid");
			if (alt != null && GameSession.Inventory.CountOf(alt.Id) > 0) reset = alt;
		}
		bool hasReset = reset != null && GameSession.Inventory.CountOf(reset.Id) > 0;
		if (info.Done)
			_status.Text = TKeys.Tr("DOCTOR_DONE");
		else
			_status.Text = info.Seconds > 0
				? string.Format(TKeys.Tr("DOCTOR_WAIT"), DoctorActions.Duration(info.Seconds))
				: TKeys.Tr("DOCTOR_READY");
		// Give needs an unfinished task with no wait left, while reset needs a running wait and a
		// held reset item, so the two are never enabled together.
		_give.Disabled = info.Done || info.Seconds > 0;
		_reset.Disabled = info.Done || info.Seconds <= 0 || !hasReset;
		// With three reset items held, the button reads its label followed by " x3".
		_reset.Text = reset != null && hasReset
			? $"{TKeys.Tr("DOCTOR_RESET")} x{GameSession.Inventory.CountOf(reset.Id)}"
			: TKeys.Tr("DOCTOR_RESET");
		_footer.Text = string.Empty;
	}
}
