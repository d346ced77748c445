using Godot;

public partial class Game : Node3D
{
    const string MenuScenePath = "res://scenes/MainMenu.tscn";

    // Esc returns to the main menu.
    public override void _UnhandledInput(InputEvent @event)
    {
        // Unhandled input only, so controls that consume Escape first keep the scene loaded.
        if (@event.IsActionPressed("ui_cancel"))
            GetTree().ChangeSceneToFile(MenuScenePath);
    }

}
