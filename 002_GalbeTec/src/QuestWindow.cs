/*
 * Shows the session's quests in a parchment window, with up to five title plates on the left and
 * the chosen quest's title, text, progress and reward on the right. The plates and labels are
 * built once in _Ready, and every later change goes through Refresh. Refresh runs when the quest
 * list changes, when visibility changes, and after a selection made by a plate press or by OpenAt.
 * _selected is an index into GameSession.Quests.Items, and Refresh clamps it before use.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// Zadania — left list, right detail, reward below the close button on the parchment.
/// </summary>
public partial class QuestWindow : PaintedWindow
{
    private const int ListSize = 5;
    private static readonly float[] PlateY = { 418f, 516f, 614f, 712f, 796f };
    private readonly Button[] _plates = new Button[ListSize];
    private Label _title;
    private Label _text;
    private Label _progress;
    private Label _reward;
    private int _selected;

    public override void _Ready()
    {
        Build("res://assets/ui/quests/window.png",
            new Vector2(27, 48), new Vector2(1063, 1907), scale: 0.33f);

        Title(TKeys.Tr("QUEST_TITLE"), 390, 62, 380, 75, 15);
        CloseButton(1018, 80);

        for (int i = 0; i < ListSize; i++)
        {
            // Copies the loop variable so each Pressed lambda keeps its own plate index; with the
            // shared i every plate would select ListSize.
            int index = i;
            _plates[i] = Hot(Holder, 160, PlateY[i], 250, i < 3 ? 82 : 72, "", 10);
            _plates[i].Pressed += () => Select(index);
        }

        _title = Text(Holder, "", 500, 450, 430, 70, 14, Gold);
        _title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _title.ClipText = false;
        _text = Text(Holder, "", 500, 530, 430, 700, 11, Cream);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.ClipText = false;
        _text.VerticalAlignment = VerticalAlignment.Top;
        _progress = Text(Holder, "", 500, 1330, 430, 70, 14, new Color("9fd3ff"));
        _reward = Text(Holder, "", 165, 1535, 860, 70, 10, new Color("ffd24a"),
            HorizontalAlignment.Center);

        Hot(Holder, 190, 1665, 362, 105, TKeys.Tr("DIALOG_CLOSE"), 14, false).Pressed += Hide;

        // This subscription is removed in _ExitTree so that quest changes stop refreshing a window
        // that has left the tree.
        GameSession.Quests.Changed += Refresh;
        VisibilityChanged += Refresh;
        Refresh();
    }

    public override void _ExitTree() =>
        GameSession.Quests.Changed -= Refresh;

    /// <summary>Preselect the given quest and show the window.</summary>
    public void OpenAt(string questId)
    {
        IReadOnlyList<Quest> list = GameSession.Quests.Items;
        // If the id is missing, the earlier selection stays. If the id occurs twice, the last
        // match wins.
        for (int i = 0; i < list.Count; i++)
            if (list[i].Id == questId)
                _selected = i;
        Refresh();
        Show();
    }

    private void Select(int index)
    {
        _selected = index;
        Refresh();
    }

    private void Refresh()
    {
        // Returns early when Refresh runs before _Ready has built the plates, for example when
        // OpenAt is called first.
        if (_plates[0] == null)
            return;
        IReadOnlyList<Quest> list = GameSession.Quests.Items;
        // For example, if Count is 3 and _selected is 4, the selection becomes 2. An empty list
        // gives Max(0, -1) = 0.
        _selected = Mathf.Clamp(_selected, 0, Mathf.Max(0, list.Count - 1));

        for (int i = 0; i < ListSize; i++)
        {
            // Quests past the fifth get no plate, but OpenAt can still select one and show it in
            // the detail with no plate pressed.
            bool has = i < list.Count;
            _plates[i].Visible = has;
            _plates[i].Text = has ? TKeys.Tr(list[i].TitleKey) : "";
            _plates[i].SetPressedNoSignal(has && i == _selected);
        }

        if (list.Count == 0)
        {
            _title.Text = "";
            _text.Text = TKeys.Tr("QUEST_NONE");
            _progress.Text = "";
            _reward.Text = "";
            return;
        }

        Quest q = list[_selected];
        _title.Text = TKeys.Tr(q.TitleKey);
        // Switches from the offer text to the done text once the quest is complete.
        _text.Text = TKeys.Tr(q.IsComplete ? q.Info.DoneKey : q.Info.OfferKey);
        _progress.Text = $"{q.Progress} / {q.Goal}";
        _reward.Text = DialogWindow.RewardText(q.Info.Reward);
    }
}
