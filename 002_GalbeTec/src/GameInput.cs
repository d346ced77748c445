/*
 * Registers the game's input actions in Godot's InputMap at runtime, so Register must run before
 * any of these action names are queried. Actions are built in two ways: AddSimple, AddCtrl and
 * AddAction create a whole action only when it is absent, while AddPad, AddKey and AddTrigger
 * append one binding to an action that already exists, unless that binding is already there. The
 * call order in Register depends on this, since each appending call follows the call that created
 * its action. The Blocked, PadMenuOpen and EditorActive flags are set from outside and combine
 * into InputLocked.
 */
using Godot;

/// <summary>Eingabeaktionen und ihre Standardbelegung für Tastatur und Gamepad — im Code registriert
/// statt in den Projekteinstellungen.</summary>
public static class GameInput
{
    public const string MoveForward = "move_forward";
    public const string MoveBack = "move_back";
    public const string MoveLeft = "move_left";
    public const string MoveRight = "move_right";
    public const string Attack = "attack";
    public const string Pickup = "pickup";
    public const string ToggleInventory = "toggle_inventory";
    public const string ToggleEquipment = "toggle_equipment";
    public const string ToggleMounts = "toggle_mounts";
    public const string ToggleCharacter = "toggle_character";
    public const string ToggleSkills = "toggle_skills";
    public const string ToggleGuild = "toggle_guild";
    public const string ToggleMinimap = "toggle_minimap";
    public const string ToggleCommunity = "toggle_community";
    public const string ChatFocus = "chat_focus";
    public const string ToggleChatCompact = "toggle_chat_compact";
    public const string ToggleDebug = "toggle_debug";
    public const string ToggleEditor = "toggle_editor";
    public const string ToggleFullscreen = "toggle_fullscreen";
    public const string MountToggle = "mount_toggle";
    public const string Back = "game_back";
    public const string CameraLeft = "camera_left";
    public const string CameraRight = "camera_right";
    /// <summary>Kamera senken und anheben; Gamepad rechter Stick.</summary>
    public const string CameraPitchUp = "camera_pitch_up";
    public const string CameraPitchDown = "camera_pitch_down";
    const float Deadzone = 0.2f;
    const float TriggerThreshold = 0.5f;
    /// <summary>
    /// Number keys 1 to 8 for the quick slots, in slot order; Register reads this array by index
    /// next to its pad array.
    /// </summary>
    static readonly Key[] QuickKeys = {
        Key.Key1, Key.Key2, Key.Key3, Key.Key4, Key.Key5, Key.Key6, Key.Key7, Key.Key8 };
    public const string QuickPage = "quick_page";

    public static bool Blocked { get; set; }
    /// <summary>Letzte Eingabequelle war das Gamepad.</summary>
    public static bool UsingPad { get; set; }
    public static bool PadMenuOpen { get; set; }
    /// <summary>Wahr, solange Spieleingaben gesperrt sind.</summary>
    public static bool InputLocked => Blocked || PadMenuOpen || EditorActive;
    public static bool EditorActive { get; set; }

    /// <summary>
    /// The index starts at zero and the name starts at one, so index 0 gives "quick_1" and index 7
    /// gives "quick_8".
    /// </summary>
    public static string QuickSlot(int index) => $"quick_{index + 1}";

    /// <summary>Legt fehlende Aktionen an und ergänzt einzelne Belegungen an vorhandenen.</summary>
    public static void Register()
    {
        AddSimple(Attack, Key.Space, JoyButton.A);
        AddSimple(Pickup, Key.Quoteleft, JoyButton.DpadRight);
        AddSimple(ToggleInventory, Key.I, JoyButton.DpadUp);
        AddSimple(ToggleEquipment, Key.U, null);
        AddSimple(ToggleMounts, Key.P, null);
        AddSimple(ToggleCharacter, Key.C, JoyButton.DpadDown);
        AddSimple(ToggleSkills, Key.K, JoyButton.DpadLeft);
        // Guild only gets Ctrl+G here; AddPad then adds the Back button to the action this call
        // has just created.
        AddCtrl(ToggleGuild, Key.G);
        AddPad(ToggleGuild, JoyButton.Back);
        AddSimple(ToggleMinimap, Key.M, null);
        AddSimple(ToggleCommunity, Key.O, null);
        AddSimple(ChatFocus, Key.Enter, null);
        AddSimple(ToggleChatCompact, Key.F8, null);
        AddSimple(ToggleDebug, Key.F10, null);
        AddSimple(ToggleEditor, Key.F9, null);
        AddSimple(ToggleFullscreen, Key.F11, null);
        AddCtrl(MountToggle, Key.H);
        AddSimple(Back, Key.Escape, JoyButton.Start);
        AddSimple(QuickPage, Key.Alt, JoyButton.LeftStick);
        AddKey(ToggleInventory, Key.B);
        AddKey(ToggleSkills, Key.V);
        AddKey(ChatFocus, Key.KpEnter);

        // Slots 5 and 6 have no button because the pad's triggers are axes; AddTrigger binds them
        // just below.
        JoyButton?[] padSlots = { JoyButton.X, JoyButton.Y, JoyButton.B, JoyButton.LeftShoulder, JoyButton.RightShoulder, null, null, JoyButton.RightStick };
        for (int i = 0; i < QuickKeys.Length; i++)
            AddSimple(QuickSlot(i), QuickKeys[i], padSlots[i]);
        // QuickSlot(5) is "quick_6", which keyboard key 6 already triggers; this call adds the
        // left trigger to it.
        AddTrigger(QuickSlot(5), JoyAxis.TriggerLeft);
        AddTrigger(QuickSlot(6), JoyAxis.TriggerRight);

        // Left and up on a stick give negative axis values in Godot, so -1 on RightX means left
        // and -1 on LeftY means forward.
        AddAction(CameraLeft, Key.Q, Key.Delete, JoyAxis.RightX, -1f);
        AddAction(CameraRight, Key.E, Key.Pagedown, JoyAxis.RightX, 1f);
        AddAction(CameraPitchUp, Key.R, Key.Home, JoyAxis.RightY, -1f);
        AddAction(CameraPitchDown, Key.F, Key.End, JoyAxis.RightY, 1f);
        AddAction(MoveForward, Key.W, Key.Up, JoyAxis.LeftY, -1f);
        AddAction(MoveBack, Key.S, Key.Down, JoyAxis.LeftY, 1f);
        AddAction(MoveLeft, Key.A, Key.Left, JoyAxis.LeftX, -1f);
        AddAction(MoveRight, Key.D, Key.Right, JoyAxis.LeftX, 1f);
    }

    static void AddSimple(string name, Key key, JoyButton? button)
    {
        if (InputMap.HasAction(name)) return;
        // Stick deflection under 0.2 does not trigger the action.
        InputMap.AddAction(name, Deadzone);
        // The physical keycode binds the key by its position on the keyboard, not by the letter
        // the layout puts there.
        InputMap.ActionAddEvent(name, new InputEventKey { PhysicalKeycode = key });
        if (button.HasValue) InputMap.ActionAddEvent(name, new InputEventJoypadButton { ButtonIndex = button.Value });
    }

    /// <summary>Legt eine Aktion mit Strg+Taste an.</summary>
    static void AddCtrl(string name, Key key)
    {
        if (InputMap.HasAction(name)) return;
        InputMap.AddAction(name, Deadzone);
        InputMap.ActionAddEvent(name, new InputEventKey { PhysicalKeycode = key, CtrlPressed = true });
    }

    /// <summary>Ergänzt eine vorhandene Aktion um eine Gamepad-Taste, falls diese noch fehlt.</summary>
    static void AddPad(string name, JoyButton button)
    {
        foreach (var ev in InputMap.ActionGetEvents(name))
            if (ev is InputEventJoypadButton pad && pad.ButtonIndex == button) return;
        InputMap.ActionAddEvent(name, new InputEventJoypadButton { ButtonIndex = button });
    }

    /// <summary>Ergänzt eine vorhandene Aktion um eine Taste, falls diese noch fehlt.</summary>
    static void AddKey(string name, Key key)
    {
        foreach (var ev in InputMap.ActionGetEvents(name))
            if (ev is InputEventKey k && k.PhysicalKeycode == key) return;
        InputMap.ActionAddEvent(name, new InputEventKey { PhysicalKeycode = key });
    }

    static void AddTrigger(string name, JoyAxis axis)
    {
        foreach (var ev in InputMap.ActionGetEvents(name))
            if (ev is InputEventJoypadMotion) return;
        // Raising the deadzone to 0.5 means a trigger counts as pressed only once it is past
        // halfway.
        InputMap.ActionSetDeadzone(name, TriggerThreshold);
        InputMap.ActionAddEvent(name, new InputEventJoypadMotion { Axis = axis, AxisValue = 1f });
    }

    /// <summary>Aktion mit zwei Tasten und einer Stickrichtung.</summary>
    static void AddAction(string name, Key key, Key arrowKey, JoyAxis axis, float axisValue)
    {
        if (InputMap.HasAction(name)) return;
        InputMap.AddAction(name, Deadzone);
        InputMap.ActionAddEvent(name, new InputEventKey { PhysicalKeycode = key });
        InputMap.ActionAddEvent(name, new InputEventKey { PhysicalKeycode = arrowKey });
        InputMap.ActionAddEvent(name, new InputEventJoypadMotion { Axis = axis, AxisValue = axisValue });
    }
}
