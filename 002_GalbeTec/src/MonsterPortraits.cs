using System.Collections.Generic;
using Godot;

/// <summary>
/// Renders a still picture of every monster for the Bestiarium from the model the
/// creature uses in the world.
///
/// One <see cref="SubViewport"/> holds a lit copy; a copy in unshaded black is the
/// silhouette. A portrait is rendered the first time it is asked for and cached.
/// </summary>
public partial class MonsterPortraits : Node
{
    private const int Size = 160;

    /// <summary>How much of the square's height the monster fills.</summary>
    private const float Fill = 0.46f;

    private readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
    /// <summary>
    /// _queued mirrors the keys in the queue so a repeated request for a pending portrait is not
    /// enqueued twice.
    /// </summary>
    private readonly Queue<(string Key, MonsterInfo Info, bool Silhouette)> _queue =
        new Queue<(string, MonsterInfo, bool)>();
    private readonly HashSet<string> _queued = new HashSet<string>();

    private SubViewport _view;
    private Camera3D _camera;
    private Node3D _holder;
    /// <summary>
    /// Key of the portrait being rendered now; null means the viewport is free. Only one portrait
    /// is rendered at a time.
    /// </summary>
    private string _current;

    /// <summary>Frames left before the rendered picture is read back.</summary>
    private int _frames;

    /// <summary>A picture arrived — the caller can draw it only now.</summary>
    public event System.Action Rendered;

    public override void _Ready()
    {
        // The viewport has its own world so the monster copy never appears in the game scene, and
        // it renders only when asked.
        _view = new SubViewport { Size = new Vector2I(Size, Size), TransparentBg = true, OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        AddChild(_view);

        _view.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0, 0, 0, 0),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.78f, 0.8f, 0.9f),
                AmbientLightEnergy = 0.75f
            }
        });
        _view.AddChild(new DirectionalLight3D
        {
            LightEnergy = 1.25f,
            RotationDegrees = new Vector3(-30, -20, 0)
        });
        _view.AddChild(new DirectionalLight3D
        {
            LightEnergy = 0.5f,
            LightColor = new Color(0.55f, 0.7f, 1f),
            RotationDegrees = new Vector3(-15, 150, 0)
        });

        _camera = new Camera3D { Fov = 24, Current = true };
        _view.AddChild(_camera);
    }

    /// <summary>
    /// The picture for this monster, or <c>null</c> if it is not rendered yet — it
    /// is queued and <see cref="Rendered"/> fires once it is.
    /// </summary>
    public Texture2D Get(MonsterInfo info, bool silhouette)
    {
        // Monsters without a model get no picture and are never queued.
        if (info == null || string.IsNullOrEmpty(info.ModelPath)) return null;
        // Lit picture and silhouette are cached under separate keys, e.g. "wolf" and "wolf:s".
        string key = info.Id + (silhouette ? ":s" : string.Empty);
        // A cached null is returned as is, so a monster that failed to render is not retried.
        if (_cache.TryGetValue(key, out Texture2D texture)) return texture;
        if (_queued.Add(key)) _queue.Enqueue((key, info, silhouette));
        return null;
    }

    public override void _Process(double delta)
    {
        if (_current == null)
        {
            if (_queue.Count > 0) Start(_queue.Dequeue());
            return;
        }
        _frames--;
        // Waits out the frames set in Start before reading the image back.
        if (_frames > 0) return;
        Finish();
    }

    private void Start((string Key, MonsterInfo Info, bool Silhouette) job)
    {
        _current = job.Key;
        _holder = new Node3D();
        _view.AddChild(_holder);
        try
        {
            Color? tint = job.Info.Tint.HasValue ? GameBootstrap.ToGodot(job.Info.Tint.Value) : (Color?)null;
            ModelInstance model = CharacterModel.Create(_holder, job.Info.ModelPath,
                Mathf.Max(0.3f, job.Info.Height), false, tint);
            // Turns the model half a turn so its front faces the camera.
            model.Root.Rotation += new Vector3(0, Mathf.Pi, 0);   // front on
            if (job.Silhouette)
            {
                var flat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = Colors.Black };
                // Every mesh under the holder, however deep, gets the flat black material, which
                // gives the silhouette.
                foreach (Node node in _holder.FindChildren("*", nameof(MeshInstance3D), true, false))
                    ((MeshInstance3D)node).MaterialOverride = flat;
            }

            float height = Mathf.Max(0.3f, job.Info.Height);
            // Fov 24 is the vertical angle, so half of it is 12 degrees. The distance makes the
            // model fill 46% of the height, e.g. height 1 gives a visible height of about 2.17 and
            // a distance of about 5.1.
            float radius = height / Fill / 2f / Mathf.Tan(Mathf.DegToRad(12f));
            _camera.Position = new Vector3(0, height / 2f, radius);
            _camera.LookAt(new Vector3(0, height / 2f, 0));
        }
        catch (System.Exception e) { GD.PushWarning("[Bestiarium] Monsterbild " + job.Key + ": " + e.Message); }

        _view.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        // The image is read back after the frame countdown in _Process instead of right away.
        _frames = 3;
    }

    private void Finish()
    {
        string key = _current;
        try
        {
            Image image = _view.GetTexture().GetImage();
            if (image != null && !image.IsEmpty())
                _cache[key] = ImageTexture.CreateFromImage(image);
        }
        catch (System.Exception e) { GD.PushWarning("[Bestiarium] Monsterbild " + key + ": " + e.Message); }

        // A monster that will not render still records a miss, so it is never
        // queued again.
        if (!_cache.ContainsKey(key)) _cache[key] = null;

        // The model copy is removed so the next job starts from an empty viewport.
        _holder?.QueueFree();
        _holder = null;
        _queued.Remove(key);
        _current = null;
        // Fires after a miss as well, so callers asking again get the cached result.
        Rendered?.Invoke();
    }
}
