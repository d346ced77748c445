/*
 * Builds the form once in _Ready; Login awaits ServerClient.LoginAsync while the login button
 * stays disabled, then either finishes or shows a translated reason in the status label. The
 * offline button skips login and goes straight to Finish, which frees the form and then raises
 * Finished.
 */
using System;
using Godot;

/// <summary>
/// Login form over the menu: name, password and "stay logged in", the login button, a link to
/// register and, where offline play is allowed, a way to go on without an account. Finished fires
/// once the player is logged in or chose offline; the form then frees itself.
/// </summary>
public partial class LoginScreen : Control
{
    /// <summary>Translation key shown above the form, e.g. why a saved session was not resumed.</summary>
    public string Notice { get; set; } = "";

    public event Action Finished;

    private LineEdit _name;
    private LineEdit _password;
    private CheckBox _remember;
    private Button _login;
    private Label _status;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop makes the full-screen form take the clicks, so they do not reach the menu behind
        // it.
        MouseFilter = MouseFilterEnum.Stop;

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiStyle.Panel());
        AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        panel.GrowHorizontal = GrowDirection.Both;
        panel.GrowVertical = GrowDirection.Both;

        var column = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0) };
        column.AddThemeConstantOverride("separation", 8);
        panel.AddChild(column);

        column.AddChild(new Label { Text = TKeys.Tr(TKeys.LoginTitle), HorizontalAlignment = HorizontalAlignment.Center });
        // Notice is read only here, so it must be set before the form enters the tree.
        _status = new Label
        {
            Text = Notice.Length > 0 ? TKeys.Tr(Notice) : "",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        column.AddChild(_status);
        _name = new LineEdit { PlaceholderText = TKeys.Tr(TKeys.LoginName), Text = ServerClient.SavedName() };
        column.AddChild(_name);
        _password = new LineEdit { PlaceholderText = TKeys.Tr(TKeys.LoginPassword), Secret = true };
        // Enter in the password field takes the same path as the login button.
        _password.TextSubmitted += _ => Login();
        column.AddChild(_password);
        _remember = new CheckBox { Text = TKeys.Tr(TKeys.LoginRemember), ButtonPressed = true };
        column.AddChild(_remember);
        _login = new Button { Text = TKeys.Tr(TKeys.LoginTitle) };
        _login.Pressed += Login;
        column.AddChild(_login);
        var register = new LinkButton { Text = TKeys.Tr(TKeys.LoginRegister) };
        register.Pressed += () => OS.ShellOpen(ServerClient.RegisterUrl);
        column.AddChild(register);
        if (ServerClient.OfflineAllowed)
        {
            var offline = new Button { Text = TKeys.Tr(TKeys.LoginOffline) };
            offline.Pressed += Finish;
            column.AddChild(offline);
        }
    }

    private async void Login()
    {
        // The Disabled check blocks a second login while one is pending, for example Enter pressed
        // twice. A blank or all-space name does nothing.
        if (_login.Disabled || _name.Text.Trim().Length == 0) return;
        _login.Disabled = true;
        _status.Text = TKeys.Tr(TKeys.LoginWorking);
        LoginOutcome outcome = await ServerClient.LoginAsync(_name.Text.Trim(), _password.Text, _remember.ButtonPressed);
        // The form may have been freed while the call was awaited; then its controls must not be
        // touched.
        if (!IsInsideTree()) return;
        _login.Disabled = false;
        if (outcome == LoginOutcome.Ok)
        {
            Finish();
            return;
        }
        // Any outcome not listed here, including new ones, shows the generic server error.
        _status.Text = TKeys.Tr(outcome switch
        {
            LoginOutcome.WrongCredentials => TKeys.LoginFailed,
            LoginOutcome.Banned => TKeys.LoginBanned,
            LoginOutcome.TooMany => TKeys.LoginBusy,
            LoginOutcome.NoConnection => TKeys.LoginNoConnection,
            _ => TKeys.LoginServerError,
        });
    }

    private void Finish()
    {
        // QueueFree frees the node only at the end of the frame, so Finished handlers still see a
        // valid form.
        QueueFree();
        Finished?.Invoke();
    }
}
