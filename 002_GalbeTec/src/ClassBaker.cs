/*
 * Renders each selected class model into two PNG files, a tall body image and a square head image,
 * and then quits. Run builds one SubViewport with its own world, lights and camera and reuses it
 * for every class. Between shots it changes only the size, the camera and the model holder, and
 * Frames gives rendering time to catch up before each image is read.
 */
using System.Threading.Tasks;
using Obverio;
using Godot;

/// <summary>
/// Sonderzweig hinter OBVERIO_BAKECLASSES=1 ODER OBVERIO_BAKECLASSES=&lt;id&gt;[,&lt;id&gt;...] (Werkzeug, kein
/// Spielbetrieb): rendert jede Klasse einmal mit demselben Modell in ein Poster-Bild. Ausgabe nach
/// assets/ui/chars/&lt;klasse&gt;_body.png (Kopfanzeige) und &lt;klasse&gt;_head.png (Charakterfenster).
/// </summary>
public static class ClassBaker
{
    private const int BodyWidth = 512;
    private const int BodyHeight = 1024;
    private const int PortraitSize = 256;

    public static async void Run(Node host)
    {
        SceneTree tree = host.GetTree();
        var viewport = new SubViewport { Size = new Vector2I(BodyWidth, BodyHeight) };
        // A transparent background plus a zero-alpha background colour leave only the lit model in
        // the PNG. The viewport's own world keeps the rest of the game scene out of it.
        viewport.TransparentBg = true;
        viewport.OwnWorld3D = true;
        viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        host.AddChild(viewport);

        viewport.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0, 0, 0, 0),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.78f, 0.80f, 0.9f),
                AmbientLightEnergy = 0.75f,
            },
        });
        viewport.AddChild(new DirectionalLight3D { LightEnergy = 1.25f, RotationDegrees = new Vector3(-35, -30, 0) });
        viewport.AddChild(new DirectionalLight3D { LightEnergy = 0.5f, LightColor = new Color(0.55f, 0.7f, 1f), RotationDegrees = new Vector3(-15, 150, 0) });

        var camera = new Camera3D { Fov = 24f, Current = true };
        viewport.AddChild(camera);
        string dir = ProjectSettings.GlobalizePath("res://assets/ui/chars/");
        // Creates the output folder if it is missing, so that SavePng has somewhere to write.
        System.IO.Directory.CreateDirectory(dir);

        string only = DebugEnv.Get("OBVERIO_BAKECLASSES");
        foreach (ClassInfo info in GameData.Classes)
        {
            // The value 1 selects every class. Any other value is a comma list matched against the
            // Id after trimming and ignoring case, so "a, B" selects Ids a and b.
            if (only != "1"
                && !System.Array.Exists(only.Split(','), (string name) =>
                    string.Equals(name.Trim(), info.Id.ToString(), System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var holder = new Node3D();
            viewport.AddChild(holder);
            ModelInstance model = CharacterModel.Create(holder, GameData.HeroModelPath(info.Id), 1.8f,
                true, GameData.HeroTint(info.Id), false);
            model.Animator.SetMoving(false, false);
            model.Root.Rotation += new Vector3(0, Mathf.DegToRad(162f), 0);

            // Körper
            viewport.Size = new Vector2I(BodyWidth, BodyHeight);
            // The body size is set again on each pass because the previous head shot left the
            // viewport at PortraitSize.
            camera.Position = new Vector3(0, 0.95f, 5.6f);
            camera.LookAt(new Vector3(0, 0.9f, 0)); // Kamera-Achse auf die Körpermitte, nicht den Boden
            // Six frames pass so that the image reflects the new size and camera position before
            // it is read.
            await Frames(tree, 6);
            viewport.GetTexture().GetImage().SavePng(dir + info.Id.ToString().ToLowerInvariant() + "_body.png");

            // Kopf: quadratisch und näher, auf den Kopf gerichtet
            viewport.Size = new Vector2I(PortraitSize, PortraitSize);
            camera.Fov = 22f;
            camera.Position = new Vector3(0, 1.55f, 2.6f);
            camera.LookAt(new Vector3(0, 1.5f, 0));
            await Frames(tree, 6);
            viewport.GetTexture().GetImage().SavePng(dir + info.Id.ToString().ToLowerInvariant() + "_head.png");
            // Fov goes back to the body value so that the next class's body shot matches the
            // first.
            camera.Fov = 24f;

            // Freeing the holder removes this model before the next class is placed.
            holder.QueueFree();
            GD.Print($"[BAKE] {info.Id}");
        }

        // Quits once every selected class has been saved.
        tree.Quit();
    }

    private static async Task Frames(SceneTree tree, int count)
    {
        for (int i = 0; i < count; i++)
        {
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
    }
}
