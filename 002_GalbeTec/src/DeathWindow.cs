using Godot;

/// <summary>
/// «Вы погибли»: возрождение на месте или в городе. У каждой кнопки свой
/// кулдаун. Город требует подтверждения: вопрос с «Да» и «Нет» встаёт на
/// место обеих кнопок. Окно видно, только пока игрок мёртв.
/// </summary>
public partial class DeathWindow : PaintedWindow
{
    private Button _here, _city;
    private Label _note, _ask;
    private Button _yes, _no;
    private bool _asking;
    private bool _askShown;

    public override void _Ready()
    {
        Build("res://assets/ui/death/window.png",
              new Vector2(390, 485), new Vector2(1225, 525));
        GrowVertical = GrowDirection.End;
        OffsetTop = 118; OffsetBottom = 118;     // ниже верхней полоски

        // Ярче обычного: когда жизнь ушла, эта надпись главная на окне.
        var title = Title(TKeys.Tr("DEATH_TITLE"), 775, 508, 380, 62, 11, centered: false);
        title.AddThemeColorOverride("font_color", new Color("ff7a68"));
        _here = Hot(Holder, 610, 630, 785, 105, TKeys.Tr("DEATH_HERE"));
        // Null when there is no current player; the press does nothing then.
        _here.Pressed += () => Player.Current?.ReviveHere();
        _city = Hot(Holder, 610, 765, 785, 105, TKeys.Tr("DEATH_CITY"));
        _city.Pressed += () => SetAsking(true);          // сначала запрос подтверждения
        // По центру и шире кнопок, чтобы текст влезал целиком.
        _note = Text(Holder, TKeys.Tr("DEATH_NOTE"), 500, 905, 990, 66, 8, Muted,
                     HorizontalAlignment.Center);
        // Предупреждение не обрезается, а переносится: оно должно быть видно полностью.
        _note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _note.ClipText = false;

        // Запрос на кнопку города — на месте обеих кнопок сразу: «Нет»
        // возвращает прежний вид окна без возрождения.
        _ask = Text(Holder, TKeys.Tr("DEATH_CITY_ASK"), 560, 630, 885, 105, 12, Cream,
                    HorizontalAlignment.Center);
        _ask.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _ask.ClipText = false;
        _yes = Hot(Holder, 610, 740, 380, 160, TKeys.Tr("COMMON_YES"));
        // Hide the question before reviving. The window also hides on the next frame once the
        // player is no longer dead.
        _yes.Pressed += () => { SetAsking(false); Player.Current?.ReviveAtCity(); };
        _no = Hot(Holder, 1015, 740, 380, 160, TKeys.Tr("COMMON_NO"));
        _no.Pressed += () => SetAsking(false);

        // Start in the normal view. Otherwise all six controls would be visible and overlap.
        SetAsking(false);
    }

    /// <summary>
    /// Переключить один из двух видов окна: либо обычный
    /// (кнопки возрождения и пояснение), либо запрос города.
    /// </summary>
    private void SetAsking(bool asking)
    {
        _asking = asking;
        // The two views are exclusive. Exactly one set of controls is visible, so the question can
        // reuse the area of both buttons.
        _here.Visible = !asking; _city.Visible = !asking; _note.Visible = !asking;
        _ask.Visible = asking; _yes.Visible = asking; _no.Visible = asking;
    }

    public override void _Process(double delta)
    {
        var p = Player.Current;
        // Окно видно, только пока игрок мёртв.
        bool show = p != null && p.IsDead;
        // Assign only on change, to avoid setting Visible every frame.
        if (show != Visible) Visible = show;
        if (!show)
        {
            // Скрытое окно сбрасывает открытый запрос города, чтобы при
            // следующем показе был обычный вид.
            if (_asking) SetAsking(false);
            return;
        }
        // Runs every visible frame, so the countdown text and Disabled state follow the cooldown
        // without a timer. Example: wait 2.3 gives "(3 s)".
        SetWait(_here, "DEATH_HERE", p.ReviveHereWait);
        SetWait(_city, "DEATH_CITY", p.ReviveCityWait);
        // Отладочное автооткрытие запроса города
        // (только с флагом в окружении): показать запрос, не дожидаясь клика.
        if (!_asking && !_askShown && p.ReviveCityWait <= 0 && DebugEnv.Get("OBVERIO_DEATHASK") == "1")
        {
            // The latch is never reset, so the debug question opens at most once per window
            // instance, even across deaths; "No" then stays closed.
            _askShown = true;
            SetAsking(true);
        }
    }

    /// <summary>
    /// Кнопка на перезарядке сохраняет свой текст, дописывает к нему
    /// остаток «(N s)» и блокируется до конца перезарядки.
    /// </summary>
    private static void SetWait(Button button, string key, float wait)
    {
        // A wait of exactly zero or below counts as ready. The button is enabled and its label has
        // no suffix.
        button.Disabled = wait > 0;
        button.Text = wait > 0
            ? $"{TKeys.Tr(key)}  ({Mathf.CeilToInt(wait)} s)"
            : TKeys.Tr(key);
    }
}
