/*
 * Runs an in-game layout editor on top of a WorldMap. Toggle creates or closes it. Open swaps the
 * normal map objects for an editable build and adds a free-flying camera and a UI made of a top
 * bar, a palette and an inspector. Close restores the game and rebuilds the objects from the
 * edited layout. Every edit changes the MapObject instances inside the shared MapLayoutData
 * directly and asks MapObjectsBuilder to rebuild, reposition or remove their nodes. Changes to one
 * object collect in a pending step, which becomes an undo Command when another object is touched,
 * a drag ends, the selection changes or CommitDelay seconds pass without input.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Interaktiver Kingdom-Editor im laufenden Spiel: Objekte aus dem Katalog platzieren, verschieben,
/// drehen, skalieren und loeschen, die Schutzzone setzen und das Layout speichern.
/// Kontrolle: Strg+Z / Strg+Y, Strg+S, Strg+D, Entf, F zum Fokussieren, 1/2/3 fuer das Gizmo, F9 schliesst.
/// </summary>
public partial class MapEditor : CanvasLayer
{
    /// <summary>
    /// Static, so other code can check whether an editor is open. _Process and _UnhandledInput do
    /// nothing while it is false.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Read-only views for outside callers. A change that is still pending is not counted until
    /// CommitPending turns it into a Command.
    /// </summary>
    public int UndoSteps => _undo.Count;
    public int RedoSteps => _redo.Count;
    public MapObject Selected => _selected;
    public Camera3D EditorCamera => _camera;
    public MapObjectsBuilder Builder => _builder;

    // ---------- Kamera ----------
    private const float FlySpeed = 14.0f;
    /// <summary>
    /// Holding Shift multiplies FlySpeed, so the camera moves at 42 m/s instead of 14 m/s.
    /// </summary>
    private const float FastFactor = 3.0f;
    /// <summary>
    /// Radians per pixel of mouse motion while looking around. A 100 px move turns the camera by
    /// 0.4 rad, about 23°.
    /// </summary>
    private const float LookSensitivity = 0.004f;
    /// <summary>
    /// Metres the camera moves along its view axis for each mouse-wheel notch.
    /// </summary>
    private const float DollyStep = 3.0f;
    /// <summary>
    /// Degrees per Q/E press and per inspector button. Holding Shift with Q/E turns by 1° instead.
    /// </summary>
    private const float RotateStep = 15.0f;
    /// <summary>
    /// Seconds without a further change to the same object before its pending step is committed to
    /// the undo list.
    /// </summary>
    private const float CommitDelay = 0.8f;
    /// <summary>
    /// Shared by the palette (left) and the inspector (right), so both side panels line up.
    /// </summary>
    private const float PanelWidth = 250f;
    private const float PanelTop = 112f;
    /// <summary>
    /// Length in metres of the mouse rays used both for terrain hits and for picking objects.
    /// </summary>
    private const float RayLength = 1500f;

    private WorldMap _map;
    /// <summary>
    /// Same instance as map.Layout, so every edit changes the live map data right away. Save only
    /// writes it to disk.
    /// </summary>
    private MapLayoutData _layout;
    /// <summary>
    /// Editor build of the map objects. Its Nodes dictionary maps each MapObject instance to its
    /// scene node, so objects keep their identity across undo and redo.
    /// </summary>
    private MapObjectsBuilder _builder;

    private Camera3D _camera;
    /// <summary>
    /// Hidden while the editor is open and shown again in Close, but only if it is a CanvasLayer.
    /// </summary>
    private Node _hud;

    // ---------- Werkzeug ----------
    private enum Tool { Select, Place, SafeZone, Erase }
    /// <summary>
    /// Decides what a left click does in OnLeftPressed. Escape, the top-bar buttons and a palette
    /// pick switch it.
    /// </summary>
    private Tool _tool = Tool.Select;
    /// <summary>
    /// Grid spacing in metres used by Snap. It is edited through the top-bar spin box, whose range
    /// is 0.1 to 5.
    /// </summary>
    private float _grid = 0.5f;
    private bool _snap = true;

    /// <summary>
    /// Catalog entry chosen in the palette. With the Place tool, a non-null value means a click
    /// places a copy of the ghost.
    /// </summary>
    private CatalogEntry _placing;
    /// <summary>
    /// Preview object, built by the builder but never added to _layout. It is therefore neither
    /// saved nor part of undo.
    /// </summary>
    private MapObject _ghost;
    /// <summary>
    /// Yaw given to the ghost and to every object placed from it. It is reset to zero on each
    /// palette pick.
    /// </summary>
    private float _placeYaw;

    private MapObject _selected;
    /// <summary>
    /// Snapshot taken when a drag starts. Modify uses it as the "before" state when it opens a
    /// pending step for the same object.
    /// </summary>
    private MapObject _dragBefore;
    /// <summary>
    /// True while the left button holds an object or a gizmo handle. OnLeftReleased clears it and
    /// commits the step.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// True while the right button is held. Mouse motion then turns the camera instead of editing.
    /// </summary>
    private bool _looking;
    /// <summary>
    /// Camera angles in radians. ApplyCameraRotation writes them to the camera; pitch is kept
    /// within ±89°.
    /// </summary>
    private float _yaw;
    private float _pitch;
    /// <summary>
    /// Unsaved-changes flag. It drives the trailing " *" on the title and the suffix in the status
    /// line.
    /// </summary>
    private bool _dirty;

    // ---------- Undo / Redo ----------
    private sealed record Command(string Label, Action Undo, Action Redo);
    /// <summary>
    /// Both stacks keep the newest Command at the end. Push clears _redo, so a new edit after an
    /// undo drops the redo branch.
    /// </summary>
    private readonly List<Command> _undo = new();
    private readonly List<Command> _redo = new();

    // Aenderungen pro Objekt buendeln: ein Undo-Schritt je Objekt, abgeschlossen nach
    // CommitDelay Sekunden ohne weitere Aenderung oder sobald ein anderes Objekt angefasst wird.
    private MapObject _pendingObject;
    /// <summary>
    /// Snapshot of the pending object before its first change in the current step. CommitPending
    /// pairs it with a fresh "after" clone.
    /// </summary>
    private MapObject _pendingBefore;
    /// <summary>
    /// Counts down in _Process. Each change resets it to CommitDelay.
    /// </summary>
    private float _pendingTimer;

    // ---------- Anzeige ----------
    private MeshInstance3D _zoneRing;
    /// <summary>
    /// Translucent box added as a child of the selected object's node. It is cleared whenever that
    /// node is rebuilt, so it gets redrawn on the new node.
    /// </summary>
    private MeshInstance3D _highlight;
    // ---------- Verschieb-Gizmo ----------
    private MapGizmo _gizmo;
    /// <summary>
    /// Current gizmo mode, set by keys 1/2/3 or the inspector buttons.
    /// </summary>
    private MapGizmo.Mode _gizmoMode = MapGizmo.Mode.Move;
    /// <summary>
    /// Inspector buttons per mode. SetGizmoMode presses them without signals so keyboard and
    /// buttons stay in step.
    /// </summary>
    private readonly Dictionary<MapGizmo.Mode, Button> _modeButtons = new();
    /// <summary>
    /// Object and mode the gizmo was last built for. UpdateGizmo rebuilds it only when either one
    /// differs.
    /// </summary>
    private MapObject _gizmoShownFor;
    private MapGizmo.Mode _gizmoShownMode;

    // Gizmo-Ziehen
    private bool _gizmoDrag;
    /// <summary>
    /// Handle grabbed at mouse-down. Its Kind and Axis choose the branch in UpdateGizmoDrag.
    /// </summary>
    private MapGizmo.Handle _gHandle;
    /// <summary>
    /// Clone taken when the drag starts. Each motion event sets values from this start state, not
    /// from the current one, so errors do not build up while dragging.
    /// </summary>
    private MapObject _gStart;            // Objekt-Stand beim Klick
    private Vector3 _gOrigin;             // Drehpunkt in Welt
    /// <summary>
    /// Axis parameter under the mouse at click time. Move drags apply the difference to it, so the
    /// object does not jump to the cursor.
    /// </summary>
    private float _gStartParam;           // Strahl-Parameter entlang der Achse beim Klick
    /// <summary>
    /// Mouse position at click time. Rotate and scale derive their amounts from the pixel offset to
    /// it.
    /// </summary>
    private Vector2 _gStartMouse;

    // ---------- Palette ----------
    private OptionButton _category;
    private LineEdit _search;
    private ItemList _list;
    /// <summary>
    /// Full entry list of the chosen category. _list shows only the filtered subset and stores
    /// indices into this list as item metadata.
    /// </summary>
    private List<CatalogEntry> _entries = new();

    // ---------- Inspector ----------
    private Label _status;
    private Label _title;
    private PanelContainer _inspector;
    private Label _inspectorTitle;
    private SpinBox _zoneRadius;
    private CheckBox _solid;
    /// <summary>
    /// One inspector row per field. Types lists the object types that show the row (null means all
    /// types), Get refills the box and Box is the spin box.
    /// </summary>
    private readonly List<(Control Row, string[] Types, Func<MapObject, double> Get, SpinBox Box)> _fields = new();
    /// <summary>
    /// Set while RefreshInspector writes values into the controls, so their change signals do not
    /// call Modify and create undo steps.
    /// </summary>
    private bool _updating;

    // ---------------------------------------------------------------- Oeffentliche Aufrufe

    public MapObject AddAt(CatalogEntry entry, float x, float z)
    {
        // Places an object from code without the ghost. It follows PlaceAtCursor's rules: a prop
        // is solid only if its name matches IsLikelySolid. The new object ends up selected.
        var obj = NewObjectFor(entry);
        obj.X = x;
        obj.Z = z;
        obj.Solid = entry.Type == "prop" && IsLikelySolid(entry.Name);
        AddObject(obj);
        Select(obj);
        return obj;
    }

    public void UndoLast()
    {
        // Thin public wrappers around the private actions, so outside callers get the same
        // pending-commit and status behaviour as the shortcuts.
        Undo();
    }

    public void RedoLast()
    {
        Redo();
    }

    public void SaveLayout()
    {
        Save();
    }

    public static void Toggle(WorldMap map)
    {
        // A null map is ignored.
        if (map == null)
        {
            return;
        }

        // The editor is found by its node name. A second Toggle on the same map therefore closes
        // the open editor instead of opening another.
        var existing = map.GetNodeOrNull<MapEditor>("MapEditor");
        if (existing != null)
        {
            existing.Close();
            return;
        }

        // Layer 30 draws the editor UI above CanvasLayers on lower layers.
        var editor = new MapEditor { Name = "MapEditor", Layer = 30 };
        map.AddChild(editor);
        // Open runs after AddChild, so the editor is in the tree before it adds its camera, gizmo
        // and UI.
        editor.Open(map);
    }

    // ---------------------------------------------------------------- Lebenszyklus

    public override void _Process(double delta)
    {
        if (!Active)
        {
            return;
        }

        // Runs once per frame. The camera moves first, so ghost, highlight and gizmo are placed
        // from the camera position of this frame.
        FlyCamera((float)delta);
        UpdateGhost();
        UpdateHighlight();
        UpdateGizmo();

        // Closes the pending step once CommitDelay seconds pass without a new change. With the
        // default 0.8 s, spin-box edits on one object less than 0.8 s apart merge into a single
        // undo step.
        if (_pendingObject != null)
        {
            _pendingTimer -= (float)delta;
            if (_pendingTimer <= 0f)
            {
                CommitPending();
            }
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!Active)
        {
            return;
        }

        // Only unhandled input gets here, so clicks and keys taken by the UI controls never reach
        // the tools.
        switch (@event)
        {
            case InputEventMouseButton button:
                HandleMouseButton(button);
                break;
            case InputEventMouseMotion motion:
                HandleMouseMotion(motion);
                break;
            // Key repeats are filtered out, so holding Q or E rotates once per press.
            case InputEventKey { Pressed: true, Echo: false } key:
                HandleKey(key);
                break;
        }
    }

    private void Open(WorldMap map)
    {
        _map = map;
        // The layout is the map's own object, not a copy.
        _layout = map.Layout;
        Active = true;
        // Shared flags tell the game input and the monsters that the editor owns the session.
        GameInput.EditorActive = true;
        // Die Monster stehen waehrend der Bearbeitung still. Beim Schliessen laufen sie wieder.
        Monster.Paused = true;

        // Only a CanvasLayer named "Hud" directly under the map is hidden.
        _hud = map.GetNodeOrNull("Hud");
        if (_hud is CanvasLayer hudLayer)
        {
            hudLayer.Visible = false;
        }

        // Der Spieler friert ein, damit Klicks nur ins Werkzeug gehen.
        var player = Player.Current;
        if (player != null)
        {
            player.ProcessMode = Node.ProcessModeEnum.Disabled;
        }

        // The normal object build is freed and replaced by an editor build (last argument true),
        // which Close reverses.
        map.Objects?.Root.QueueFree();
        _builder = MapObjectsBuilder.Build(map, map.Terrain, _layout, true);

        // Eigene Kamera.
        _camera = new Camera3D { Name = "EditorCamera", Fov = 60, Far = 600, Near = 0.1f };
        map.AddChild(_camera);

        // The camera starts 18 m above and 16 m south (+Z) of the player, or of the safe-zone
        // center when there is no player, looking down at 50°.
        var focus = Player.Current?.GlobalPosition ?? SafeZone.Center;
        _camera.GlobalPosition = focus + new Vector3(0, 18, 16);
        _yaw = 0f;
        _pitch = Mathf.DegToRad(-50f);
        ApplyCameraRotation();
        _camera.MakeCurrent();

        // The gizmo starts hidden. UpdateGizmo shows it once something is selected with the Select
        // tool.
        _gizmo = new MapGizmo { Name = "Gizmo", Visible = false };
        map.AddChild(_gizmo);

        BuildZoneRing();
        // BuildUi must run before SelectCategory, which reads _category and fills _list, and
        // before SetStatus, which writes nothing while _status is null.
        BuildUi();
        SelectCategory(0);

        // The mouse is freed so the cursor can point at objects and UI.
        Input.MouseMode = Input.MouseModeEnum.Visible;

        SetStatus(TKeys.Tr("EDIT_S_OPENED"));
    }

    private void Close()
    {
        // Closes any open step first, so the last change is recorded before the editor goes away.
        CommitPending();

        if (_dirty)
        {
            // Nur ein Hinweis im Log, kein Dialog.
            GD.Print("[Editor] Es gibt ungespeicherte Änderungen (nur für diese Sitzung gültig).");
        }

        // The editor build is freed and a normal build (last argument false) is made from the same
        // _layout, so every edit, saved or not, carries into the running game.
        _builder.Root.QueueFree();
        _zoneRing?.QueueFree();
        _gizmo?.QueueFree();
        _camera.QueueFree();

        // Objekte ohne Editier-Hilfen neu aufbauen und die Schutzzone uebernehmen.
        _map.Objects = MapObjectsBuilder.Build(_map, _map.Terrain, _layout, false);
        // The edited zone goes to SafeZone at height 0. Only X, Z and radius come from the layout.
        SafeZone.Set(new Vector3(_layout.SafeZone.X, 0.0f, _layout.SafeZone.Z), _layout.SafeZone.Radius);

        if (_hud is CanvasLayer hudLayer)
        {
            hudLayer.Visible = true;
        }

        var player = Player.Current;
        if (player != null)
        {
            // The player processes again and its own camera becomes current, if it exists at the
            // expected path.
            player.ProcessMode = Node.ProcessModeEnum.Inherit;
            player.GetNodeOrNull<Camera3D>("CameraPivot/Camera3D")?.MakeCurrent();
        }

        // Flags are cleared last, so _Process and input stay active until teardown is done.
        // QueueFree then removes the editor node.
        Active = false;
        GameInput.EditorActive = false;
        Monster.Paused = false;
        QueueFree();
    }

    // ---------------------------------------------------------------- Aktionen

    private void AddObject(MapObject obj)
    {
        // The object goes into the layout and gets built at once. The Command is pushed
        // afterwards, so Redo simply repeats these two steps on the same instance.
        _layout.Objects.Add(obj);
        _builder.BuildOne(obj);
        Touch();

        Push(new Command(string.Format(TKeys.Tr("EDIT_C_PLACE"), obj.Id),
            Undo: () =>
            {
                // The selection is dropped before removal, so inspector, gizmo and highlight do
                // not keep pointing at a removed object.
                if (_selected == obj)
                {
                    Select(null);
                }

                _layout.Objects.Remove(obj);
                _builder.Remove(obj);
            },
            Redo: () =>
            {
                _layout.Objects.Add(obj);
                _builder.BuildOne(obj);
            }));
    }

    private void DeleteSelected()
    {
        if (_selected == null)
        {
            return;
        }

        var obj = _selected;
        // The position is remembered so undo can put the object back where it was, keeping the
        // layout order.
        var index = _layout.Objects.IndexOf(obj);

        // Select(null) also commits any pending step, so an edit made just before the delete gets
        // its own undo entry.
        Select(null);
        _layout.Objects.Remove(obj);
        _builder.Remove(obj);
        Touch();

        Push(new Command(string.Format(TKeys.Tr("EDIT_C_DELETE"), obj.Id),
            Undo: () =>
            {
                // The index is clamped to the current count in case the list got shorter in the
                // meantime. For example, an index of 7 with 5 objects left appends at 5.
                _layout.Objects.Insert(Math.Min(index, _layout.Objects.Count), obj);
                _builder.BuildOne(obj);
            },
            Redo: () =>
            {
                if (_selected == obj)
                {
                    Select(null);
                }

                _layout.Objects.Remove(obj);
                _builder.Remove(obj);
            }));

        SetStatus(TKeys.Tr("EDIT_S_DELETED"));
    }

    private void Duplicate()
    {
        if (_selected == null)
        {
            return;
        }

        // The clone goes through AddObject, so the duplicate is its own undo step. It is offset by
        // 1.5 m on X and Z so it does not sit exactly on the original.
        var copy = _selected.Clone();
        copy.X += 1.5f;
        copy.Z += 1.5f;
        AddObject(copy);
        Select(copy);
        SetStatus(TKeys.Tr("EDIT_S_DUPLICATED"));
    }

    private void RotateSelected(float degrees)
    {
        // In Place mode with an entry chosen, only the preview yaw changes. UpdateGhost applies it
        // on the next frame.
        if (_tool == Tool.Place && _placing != null)
        {
            _placeYaw += degrees;
            return;
        }

        if (_selected != null)
        {
            // Yaw changes only reposition the node; the model is not rebuilt.
            Modify(_selected, obj => obj.Yaw += degrees, rebuild: false);
        }
    }

    // ---------------------------------------------------------------- Aenderungen am Objekt

    /// <summary>
    /// Aendert ein Objekt und merkt sich den Zustand davor (fuer Strg+Z).
    /// </summary>
    private void Modify(MapObject obj, Action<MapObject> change, bool rebuild)
    {
        // A change to another object first closes the open step, so each undo step covers exactly
        // one object.
        if (_pendingObject != obj)
        {
            CommitPending();
        }

        if (_pendingObject == null)
        {
            _pendingObject = obj;
            // During a drag, the snapshot taken at mouse-down becomes the before state, as long as
            // it belongs to the same object. Otherwise the object is cloned now, before change
            // runs.
            _pendingBefore = _dragging && _dragBefore != null && _dragBefore.Id == obj.Id
                ? _dragBefore
                : obj.Clone();
        }

        // The change is applied to the object in place, and the timer restarts, so a steady stream
        // of changes keeps the step open.
        change(obj);
        _pendingTimer = CommitDelay;
        Touch();

        // Rebuild makes new nodes, so the highlight on the old node is cleared first. Other
        // changes only move or turn the existing node.
        if (rebuild)
        {
            ClearHighlight();
            _builder.Rebuild(obj);
        }
        else
        {
            _builder.Reposition(obj);
        }

        // While dragging, the inspector is not refreshed on every motion event. CommitPending
        // refreshes it when the drag ends.
        if (_selected == obj && !_dragging)
        {
            RefreshInspector();
        }
    }

    /// <summary>
    /// Schliesst einen offenen Undo-Schritt ab, wenn er zu einem anderen Objekt gehoert.
    /// </summary>
    private void FlushPendingFor(MapObject obj)
    {
        // Unlike Modify, this never opens a new step. It is called at drag start so a drag never
        // merges into another object's step.
        if (_pendingObject != null && _pendingObject != obj)
        {
            CommitPending();
        }
    }

    private void CommitPending()
    {
        if (_pendingObject == null)
        {
            return;
        }

        // The pending fields are cleared before Push. The Command closures capture obj, before and
        // after, so undo and redo restore full snapshots with CopyFrom on the same instance.
        var obj = _pendingObject;
        var before = _pendingBefore;
        var after = obj.Clone();
        _pendingObject = null;
        _pendingBefore = null;
        // The drag snapshot is used up here, so a later non-drag edit cannot reuse a stale one.
        _dragBefore = null;

        Push(new Command(string.Format(TKeys.Tr("EDIT_C_CHANGE"), obj.Id),
            Undo: () =>
            {
                obj.CopyFrom(before);
                // Undo and redo always use Rebuild rather than Reposition, since the snapshots may
                // differ in fields such as Solid, Count or Radius that change the model.
                _builder.Rebuild(obj);
                RefreshIfSelected(obj);
            },
            Redo: () =>
            {
                obj.CopyFrom(after);
                _builder.Rebuild(obj);
                RefreshIfSelected(obj);
            }));

        if (_selected == obj)
        {
            RefreshInspector();
        }
    }

    private void RefreshIfSelected(MapObject obj)
    {
        // The highlight is cleared on every undo or redo, since Rebuild replaced the node it was
        // attached to.
        ClearHighlight();

        if (_selected == obj)
        {
            RefreshInspector();
        }
    }

    private void Push(Command command)
    {
        _undo.Add(command);
        _redo.Clear();
    }

    private void Undo()
    {
        // Undo and Redo first commit any pending step, so the newest edit is itself the one
        // undone.
        CommitPending();

        if (_undo.Count == 0)
        {
            SetStatus(TKeys.Tr("EDIT_S_NOTHING_UNDO"));
            return;
        }

        // The newest Command is moved from _undo to _redo and its Undo action runs.
        var command = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        command.Undo();
        _redo.Add(command);
        // Even undoing back to the saved state marks the layout dirty.
        Touch();
        SetStatus(string.Format(TKeys.Tr("EDIT_S_UNDONE"), command.Label));
    }

    private void Redo()
    {
        CommitPending();

        if (_redo.Count == 0)
        {
            SetStatus(TKeys.Tr("EDIT_S_NOTHING_REDO"));
            return;
        }

        var command = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        command.Redo();
        _undo.Add(command);
        Touch();
        SetStatus(string.Format(TKeys.Tr("EDIT_S_REDONE"), command.Label));
    }

    private void Touch()
    {
        _dirty = true;
        // Requires the UI to exist, since it writes to _title. AddAt and other callers therefore
        // only work after Open.
        _title.Text = string.Format(TKeys.Tr("EDIT_TITLE"), _map.Kingdom) + " *";
    }

    /// <summary>
    /// Speichert das Layout ueber MapLayoutStore und zeigt den Pfad in der Statuszeile.
    /// </summary>
    private void Save()
    {
        CommitPending();

        // A null path counts as failure. The layout then stays dirty and keeps its " *" marker.
        var path = MapLayoutStore.Save(_map.Kingdom, _layout);
        _dirty = path == null;
        _title.Text = string.Format(TKeys.Tr("EDIT_TITLE"), _map.Kingdom) + (_dirty ? " *" : string.Empty);
        SetStatus(path != null ? string.Format(TKeys.Tr("EDIT_S_SAVED"), path) : TKeys.Tr("EDIT_S_SAVE_FAILED"));
    }

    // ---------------------------------------------------------------- Anzeige

    private void BuildZoneRing()
    {
        _zoneRing = new MeshInstance3D();
        _zoneRing.Name = "SafeZoneRing";
        // The ring is an unshaded light-blue torus without shadow, so it reads the same under any
        // lighting.
        _zoneRing.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(0.45f, 0.8f, 1.0f, 1.0f),
        };
        _zoneRing.MaterialOverride = material;
        _map.AddChild(_zoneRing);
        UpdateZoneRing();
    }

    private void UpdateZoneRing()
    {
        if (_zoneRing == null)
        {
            return;
        }

        // A new mesh is made on each call, so radius changes from the spin box take effect at
        // once. For radius 20 the torus spans 19.8 to 20 m.
        var radius = _layout.SafeZone.Radius;
        _zoneRing.Mesh = new TorusMesh { InnerRadius = radius - 0.2f, OuterRadius = radius, Rings = 96, RingSegments = 4 };
        // The y-scale of 0.05 flattens the torus into a thin band.
        _zoneRing.Scale = new Vector3(1, 0.05f, 1);
        // The ring sits 0.4 m above the terrain height at the zone center, so it stays visible
        // above the ground there.
        _zoneRing.Position = new Vector3(_layout.SafeZone.X, TerrainHeight(_layout.SafeZone.X, _layout.SafeZone.Z) + 0.4f, _layout.SafeZone.Z);
    }

    // ---------------------------------------------------------------- Verschieb-Gizmo

    /// <summary>Nur Requisiten und Felsen bekommen alle Achsen des Gizmos.</summary>
    private bool FullGizmo => _selected != null && _selected.Type is "prop" or "rock";

    private void SetGizmoMode(MapGizmo.Mode mode)
    {
        // Only the mode is stored here. UpdateGizmo notices the change next frame and rebuilds the
        // gizmo.
        _gizmoMode = mode;

        if (_modeButtons.TryGetValue(mode, out var button))
        {
            button.SetPressedNoSignal(true);
        }

        SetStatus(mode switch
        {
            MapGizmo.Mode.Move => TKeys.Tr("EDIT_S_MOVE"),
            MapGizmo.Mode.Rotate => TKeys.Tr("EDIT_S_ROTATE"),
            _ => TKeys.Tr("EDIT_S_SCALE"),
        });
    }

    /// <summary>Legt das Gizmo auf das gewaehlte Objekt. Waehlt man ein anderes Modell oder
    /// einen anderen Modus, baut sich das Gizmo neu.</summary>
    private void UpdateGizmo()
    {
        // The gizmo is hidden when nothing is selected, when another tool is active or when the
        // object has no node. Resetting _gizmoShownFor forces a rebuild the next time it is shown.
        if (_selected == null || _tool != Tool.Select || !_builder.Nodes.TryGetValue(_selected, out var node))
        {
            _gizmo.Visible = false;
            _gizmoShownFor = null;
            return;
        }

        if (_gizmoShownFor != _selected || _gizmoShownMode != _gizmoMode)
        {
            // The second argument passes FullGizmo, so the axis set depends on the selected
            // object's type.
            _gizmo.Rebuild(_gizmoMode, FullGizmo);
            _gizmoShownFor = _selected;
            _gizmoShownMode = _gizmoMode;
        }

        _gizmo.Visible = true;
        // Follow runs every frame so the gizmo stays on the node and updates with the camera.
        _gizmo.Follow(node.GlobalPosition, _camera);
    }

    private void StartGizmoDrag(MapGizmo.Handle handle, Vector2 mouse)
    {
        // Both flags are set. _gizmoDrag sends mouse motion to UpdateGizmoDrag, and _dragging
        // makes Modify take _dragBefore as the before state.
        _gizmoDrag = true;
        _dragging = true;
        _gHandle = handle;
        // Ausgangsstand merken; gezogen wird immer relativ dazu.
        _gStart = _selected.Clone();
        _dragBefore = _selected.Clone();
        _gStartMouse = mouse;

        // The pivot is the node's world position, or the world origin if the object has no node.
        _gOrigin = _builder.Nodes.TryGetValue(_selected, out var node) ? node.GlobalPosition : Vector3.Zero;
        // Only move handles need the start parameter. If the axis is nearly parallel to the view
        // ray, 0 is used.
        _gStartParam = handle.Kind == MapGizmo.Kind.Move && AxisParameter(mouse, _gOrigin, handle.Axis, out var param)
            ? param
            : 0f;

        // Einen offenen Schritt eines anderen Objekts zuerst abschliessen.
        FlushPendingFor(_selected);
    }

    private void UpdateGizmoDrag(Vector2 mouse)
    {
        // Each branch computes a total offset from the drag start and applies it to the _gStart
        // values, so the latest mouse position alone decides the result.
        var start = _gStart;
        var axis = _gHandle.Axis;

        switch (_gHandle.Kind)
        {
            case MapGizmo.Kind.Move:
                // If the axis runs almost parallel to the view ray, this motion event is skipped
                // and the object stays where it is.
                if (AxisParameter(mouse, _gOrigin, axis, out var param))
                {
                    // For example, grabbing the X handle at parameter 2.0 and moving the mouse to
                    // where it reads 3.3 gives 1.3 m. With a 0.5 m grid, a start X of 10 ends at
                    // Snap(11.3) = 11.5.
                    var delta = param - _gStartParam;
                    Modify(_selected, obj =>
                    {
                        switch (axis)
                        {
                            case 0: obj.X = Snap(start.X + delta); break;
                            // Axis 1 is vertical and changes the YOffset height, snapped to 5 cm
                            // instead of the grid.
                            case 1: obj.YOffset = SnapFine(start.YOffset + delta); break;
                            default: obj.Z = Snap(start.Z + delta); break;
                        }
                    }, rebuild: false);
                }

                break;

            case MapGizmo.Kind.Rotate:
                // Horizontale Mausbewegung dreht — um die Achse, um die gerade gefasst wird.
                var degrees = (mouse.X - _gStartMouse.X) * 0.5f;
                Modify(_selected, obj =>
                {
                    switch (axis)
                    {
                        // Axis 0 maps to Pitch, 1 to Yaw and any other value to Roll.
                        case 0: obj.Pitch = SnapAngle(start.Pitch + degrees); break;
                        case 1: obj.Yaw = SnapAngle(start.Yaw + degrees); break;
                        default: obj.Roll = SnapAngle(start.Roll + degrees); break;
                    }
                }, rebuild: false);
                break;

            default: // Skalieren: nach oben rechts wird groesser.
                // Screen Y grows downward, so moving right or up both raise the exponent. 100 px
                // to the right gives exp(0.5) ≈ 1.65. The exponential keeps the factor positive
                // and makes equal moves left and right cancel out.
                var factor = Mathf.Exp((mouse.X - _gStartMouse.X - (mouse.Y - _gStartMouse.Y)) * 0.005f);
                Modify(_selected, obj =>
                {
                    // A ScaleAll handle maps to case -1 and scales the uniform Scale; other
                    // handles scale one axis. For example, a start value of 1 with factor 1.6487
                    // snaps to 1.65.
                    switch (_gHandle.Kind == MapGizmo.Kind.ScaleAll ? -1 : axis)
                    {
                        case -1: obj.Scale = SnapSize(start.Scale * factor); break;
                        case 0: obj.ScaleX = SnapSize(start.ScaleX * factor); break;
                        case 1: obj.ScaleY = SnapSize(start.ScaleY * factor); break;
                        default: obj.ScaleZ = SnapSize(start.ScaleZ * factor); break;
                    }
                }, rebuild: false);
                break;
        }
    }

    /// <summary>
    /// Wo auf der Achse liegt der Punkt, der dem Strahl unter dem Mauszeiger am naechsten ist?
    /// In Metern, bezogen auf den Drehpunkt.
    /// </summary>
    private bool AxisParameter(Vector2 mouse, Vector3 origin, int axis, out float parameter)
    {
        // Solves for the closest points between the axis line (origin + t·a) and the mouse ray
        // (rayOrigin + s·b). The formula assumes a and b are unit vectors, and ProjectRayNormal
        // returns a normalized direction.
        var rayOrigin = _camera.ProjectRayOrigin(mouse);
        var rayDir = _camera.ProjectRayNormal(mouse);
        var a = MapGizmo.AxisVector(axis);
        var b = rayDir;

        var ab = a.Dot(b);
        // 1 − (a·b)² is the squared sine of the angle between the lines. Below 1e-4, which is
        // roughly 0.6°, they are treated as parallel.
        var denominator = 1.0f - ab * ab; // null, wenn Achse und Strahl parallel laufen

        parameter = 0f;
        if (denominator < 1e-4f)
        {
            return false;
        }

        var w = origin - rayOrigin;
        // Example: axis X and a ray looking straight down give a·b = 0 and a denominator of 1. The
        // parameter is then −a·w, the ray's X offset from the pivot, so a ray starting 2 m to the
        // right reads 2.
        parameter = (ab * b.Dot(w) - a.Dot(w)) / denominator;
        return true;
    }

    /// <summary>Fein-Einrastung fuer die Hoehe und Drehung/Skalierung: 5 cm bzw. 5 Grad.</summary>
    private float SnapFine(float value) => _snap ? Mathf.Round(value / 0.05f) * 0.05f : value;
    /// <summary>
    /// Rounds to whole 5° steps while snapping is on. For example, 17° becomes 15° and 18° becomes
    /// 20°.
    /// </summary>
    private float SnapAngle(float value) => _snap ? Mathf.Round(value / 5f) * 5f : value;
    /// <summary>
    /// The lower limit of 0.05 holds even with snapping off, so dragging never gives a zero or
    /// negative scale.
    /// </summary>
    private float SnapSize(float value) => Mathf.Max(0.05f, _snap ? Mathf.Round(value / 0.05f) * 0.05f : value);

    // ---------------------------------------------------------------- Eingabe

    private void HandleMouseButton(InputEventMouseButton button)
    {
        switch (button.ButtonIndex)
        {
            case MouseButton.Right:
                // Holding the right button captures the mouse for looking around. Releasing it
                // frees the cursor again.
                _looking = button.Pressed;
                Input.MouseMode = _looking ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
                break;

            case MouseButton.WheelUp when button.Pressed:
                // -Basis.Z is the camera's forward direction. WheelUp moves 3 m forward and
                // WheelDown moves 3 m back, including vertically along the pitch.
                _camera.GlobalPosition += -_camera.GlobalTransform.Basis.Z * DollyStep;
                break;

            case MouseButton.WheelDown when button.Pressed:
                _camera.GlobalPosition += _camera.GlobalTransform.Basis.Z * DollyStep;
                break;

            case MouseButton.Left:
                if (button.Pressed)
                {
                    OnLeftPressed(button.Position);
                }
                else
                {
                    OnLeftReleased();
                }

                break;
        }
    }

    private void HandleMouseMotion(InputEventMouseMotion motion)
    {
        if (_looking)
        {
            // Looking has priority. While the right button is held, motion never edits objects.
            _yaw -= motion.Relative.X * LookSensitivity;
            // Pitch is clamped to ±89° so the view cannot flip over the vertical.
            _pitch = Mathf.Clamp(_pitch - motion.Relative.Y * LookSensitivity, Mathf.DegToRad(-89f), Mathf.DegToRad(89f));
            ApplyCameraRotation();
            return;
        }

        if (_gizmoDrag)
        {
            UpdateGizmoDrag(motion.Position);
            return;
        }

        // Verschieben mit gehaltenem Mausknopf am Boden entlang.
        if (_dragging && _selected != null && RayTerrain(motion.Position, _builder.BodiesOf(_selected), out var point))
        {
            var x = Snap(point.X);
            var z = Snap(point.Z);

            // Modify runs only when the snapped cell actually changes. Small motions inside one
            // grid cell cause no rebuild or timer reset.
            if (!Mathf.IsEqualApprox(x, _selected.X) || !Mathf.IsEqualApprox(z, _selected.Z))
            {
                Modify(_selected, obj =>
                {
                    obj.X = x;
                    obj.Z = z;
                }, rebuild: false);
            }
        }
    }

    private void HandleKey(InputEventKey key)
    {
        // Ctrl is read once. Z, Y, S and D only act with Ctrl held, and Q, E, digits and the
        // others act regardless of it.
        var ctrl = key.CtrlPressed;

        switch (key.Keycode)
        {
            case Key.F9:
                Close();
                break;
            case Key.Delete:
            case Key.Backspace:
                DeleteSelected();
                break;
            case Key.Q:
                // Q turns negatively and E positively, by 15° or, with Shift held, by 1°.
                RotateSelected(key.ShiftPressed ? -1f : -RotateStep);
                break;
            case Key.E:
                RotateSelected(key.ShiftPressed ? 1f : RotateStep);
                break;
            case Key.Z when ctrl:
                Undo();
                break;
            case Key.Y when ctrl:
                Redo();
                break;
            case Key.S when ctrl:
                Save();
                break;
            case Key.D when ctrl:
                Duplicate();
                break;
            case Key.Key1:
                SetGizmoMode(MapGizmo.Mode.Move);
                break;
            case Key.Key2:
                SetGizmoMode(MapGizmo.Mode.Rotate);
                break;
            case Key.Key3:
                SetGizmoMode(MapGizmo.Mode.Scale);
                break;

            case Key.G:
                // Toggles the same _snap flag as the top-bar check box, although that box does not
                // update its display.
                _snap = !_snap;
                SetStatus(_snap ? TKeys.Tr("EDIT_S_GRID_ON") : TKeys.Tr("EDIT_S_GRID_OFF"));
                break;

            case Key.F:
                // Kamera auf die Auswahl richten.
                if (_selected != null)
                {
                    FocusSelected();
                }

                break;

            case Key.Escape:
                // Escape returns to the Select tool, removes the ghost and clears the selection,
                // which also commits any pending step.
                _tool = Tool.Select;
                ClearGhost();
                Select(null);
                SetStatus(TKeys.Tr("EDIT_S_SELECT_MODE"));
                break;
        }
    }

    private void OnLeftPressed(Vector2 position)
    {
        switch (_tool)
        {
            // Place without a chosen entry falls through to the default selection branch.
            case Tool.Place when _placing != null:
                PlaceAtCursor();
                break;

            case Tool.Erase:
                // The erase tool selects the hit object first because DeleteSelected only works on
                // the selection. The erase is then a normal, undoable delete.
                if (PickAt(position) is { } erased)
                {
                    Select(erased);
                    DeleteSelected();
                    SetStatus(TKeys.Tr("EDIT_S_DELETED"));
                }

                break;

            case Tool.SafeZone:
                // The terrain ray has no exclude list. The new center is snapped to the grid, and
                // the tool goes back to Select after one successful click.
                if (RayTerrain(position, null, out var point))
                {
                    _layout.SafeZone.X = Snap(point.X);
                    _layout.SafeZone.Z = Snap(point.Z);
                    // The zone change marks the layout dirty but creates no undo Command.
                    _dirty = true;
                    UpdateZoneRing();
                    _tool = Tool.Select;
                    SetStatus(TKeys.Tr("EDIT_S_ZONE_SET"));
                }

                break;

            default:
                // Griffe des Gizmos haben Vorrang vor dem Modell dahinter.
                if (_selected != null && _gizmo.Pick(_camera, position) is { } handle)
                {
                    StartGizmoDrag(handle, position);
                    break;
                }

                // Modell anklicken: auswaehlen und direkt losziehen.
                var picked = PickAt(position);
                // Select also commits any pending step. A click on empty space (picked == null)
                // clears the selection.
                Select(picked);
                if (picked != null)
                {
                    _dragging = true;
                    // The snapshot taken here becomes the before state of the drag's undo step.
                    _dragBefore = picked.Clone();
                    FlushPendingFor(picked);
                }

                break;
        }
    }

    private void OnLeftReleased()
    {
        // A drag of any kind ends in one undo step right away, without waiting for CommitDelay.
        if (_dragging || _gizmoDrag)
        {
            _dragging = false;
            _gizmoDrag = false;
            CommitPending();
        }
    }

    /// <summary>Strahl vom Mauszeiger bis zum Boden des Kingdoms.</summary>
    private bool RayTerrain(Vector2 mouse, Godot.Collections.Array<Rid> exclude, out Vector3 point)
    {
        point = default;
        var origin = _camera.ProjectRayOrigin(mouse);
        var end = origin + _camera.ProjectRayNormal(mouse) * RayLength;

        // Collision mask 1, so only bodies on the first physics layer count as ground.
        var query = PhysicsRayQueryParameters3D.Create(origin, end, 1);
        if (exclude != null)
        {
            query.Exclude = exclude;
        }

        var hit = _camera.GetWorld3D().DirectSpaceState.IntersectRay(query);
        if (hit.Count == 0)
        {
            return false;
        }

        // The hit dictionary has at least one entry here, so the "position" key is read as the
        // world hit point.
        point = (Vector3)hit["position"];
        return true;
    }

    /// <summary>Welches editierbare Objekt steht unter dem Mauszeiger?</summary>
    public MapObject PickAt(Vector2 mouse)
    {
        var origin = _camera.ProjectRayOrigin(mouse);
        var end = origin + _camera.ProjectRayNormal(mouse) * RayLength;
        // Mask 16 (layer 5) picks the editor's selection bodies. FromPickBody maps the hit
        // collider back to its MapObject.
        var query = PhysicsRayQueryParameters3D.Create(origin, end, 16);
        var hit = _camera.GetWorld3D().DirectSpaceState.IntersectRay(query);

        return hit.Count > 0 ? _builder.FromPickBody((GodotObject)hit["collider"]) : null;
    }

    /// <summary>Rastet einen Wert auf das Fangraster ein.</summary>
    private float Snap(float value) => _snap && _grid > 0f ? Mathf.Round(value / _grid) * _grid : value;

    private float TerrainHeight(float x, float z) => TerrainBuilder.HeightAt(_map.Terrain, new Vector3(x, 0f, z));

    // ---------------------------------------------------------------- Platzieren

    private void UpdateGhost()
    {
        // The ghost is not moved while the mouse is over a UI control or while looking, so it
        // stays put when the cursor is on the panels.
        if (_tool != Tool.Place || _ghost == null || _looking || GetViewport().GuiGetHoveredControl() != null)
        {
            return;
        }

        if (RayTerrain(GetViewport().GetMousePosition(), null, out var point))
        {
            _ghost.X = Snap(point.X);
            _ghost.Z = Snap(point.Z);
            // Only the position and _placeYaw are applied. The ghost is repositioned, not rebuilt.
            _ghost.Yaw = _placeYaw;
            _builder.Reposition(_ghost);
        }
    }

    private void RebuildGhost()
    {
        // The old preview is always removed first. With no entry chosen, none is left.
        ClearGhost();

        if (_placing == null)
        {
            return;
        }

        _ghost = NewObjectFor(_placing);
        // The ghost gets its node from the builder like any real object, but BuildOne may return
        // no node, in which case nothing is tinted.
        var node = _builder.BuildOne(_ghost);
        if (node != null)
        {
            TintGhost(node);
        }
    }

    private void ClearGhost()
    {
        if (_ghost != null)
        {
            _builder.Remove(_ghost);
            _ghost = null;
        }
    }

    private static void TintGhost(Node3D node)
    {
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(0.3f, 0.9f, 1.0f, 0.35f),
        };

        // The search is recursive and includes nodes without an owner. MaterialOverlay lays the
        // translucent tint over the model's own materials instead of replacing them.
        foreach (var child in node.FindChildren("*", "GeometryInstance3D", true, false))
        {
            if (child is GeometryInstance3D geometry)
            {
                geometry.MaterialOverlay = material;
            }
        }
    }

    private static MapObject NewObjectFor(CatalogEntry entry)
    {
        // A new object is never solid. Spawners start with Count 3 and Radius 8, markers with
        // Radius 5, and the other types keep the MapObject defaults.
        var obj = new MapObject { Type = entry.Type, Id = entry.Id, Solid = false };

        if (entry.Type == "spawner")
        {
            obj.Count = 3;
            obj.Radius = 8f;
        }
        else if (entry.Type == "marker")
        {
            obj.Radius = 5f;
        }

        return obj;
    }

    private void PlaceAtCursor()
    {
        if (_ghost == null)
        {
            return;
        }

        // A clone is placed, so the ghost stays in the scene for the next click. The placed object
        // takes the current preview yaw.
        var obj = _ghost.Clone();
        obj.Yaw = _placeYaw;
        // Only props can become solid, and only when their name matches the list below.
        obj.Solid = _placing.Type == "prop" && IsLikelySolid(_placing.Name);
        AddObject(obj);
        SetStatus(string.Format(TKeys.Tr("EDIT_S_PLACED"), _placing.Name));
    }

    private static bool IsLikelySolid(string name)
    {
        // The match is a case-insensitive substring test. For example, "OakTable_02" counts as
        // solid because it contains "Table".
        return new[]
        {
            "Stall", "Table", "Workbench", "Chest", "Crate", "Barrel", "Anvil", "Cauldron",
            "Bench", "Bed", "Cabinet", "Bookcase", "Dummy", "WeaponStand", "Cart",
        }.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));
    }

    // ---------------------------------------------------------------- Auswahl

    private void Select(MapObject obj)
    {
        // Every change of selection first commits the pending step. A step therefore never
        // outlives a selection change.
        CommitPending();
        _selected = obj;
        RefreshInspector();
    }

    private void RefreshInspector()
    {
        // The inspector is hidden when nothing is selected, and nothing else is updated.
        _inspector.Visible = _selected != null;

        if (_selected == null)
        {
            return;
        }

        // Writing the box values fires ValueChanged. The _updating flag makes those handlers do
        // nothing.
        _updating = true;
        _inspectorTitle.Text = _selected.Type + ": " + _selected.Id;

        foreach (var (row, types, get, box) in _fields)
        {
            // Rows are shown or hidden per type. The value is written for every row, including
            // hidden ones.
            row.Visible = types == null || types.Contains(_selected.Type);
            box.Value = get(_selected);
        }

        // The solid box is shown only for props and rocks, the same types that get the full gizmo.
        _solid.Visible = _selected.Type is "prop" or "rock";
        _solid.ButtonPressed = _selected.Solid;
        _updating = false;
    }

    private void ClearHighlight()
    {
        // The node may already be freed along with its rebuilt parent, so the validity check
        // prevents a second QueueFree.
        if (_highlight != null && GodotObject.IsInstanceValid(_highlight))
        {
            _highlight.QueueFree();
        }

        _highlight = null;
    }

    private void UpdateHighlight()
    {
        if (_selected == null || !_builder.Nodes.TryGetValue(_selected, out var node))
        {
            ClearHighlight();
            return;
        }

        // Nothing is done if the existing highlight is still a valid child of the current node.
        // Otherwise the highlight is redrawn on the new node.
        if (_highlight != null && GodotObject.IsInstanceValid(_highlight) && _highlight.GetParent() == node)
        {
            return;
        }

        ClearHighlight();

        // Die Auswahl-Box des Objekts halbtransparent nachzeichnen.
        foreach (var child in node.GetChildren())
        {
            // Looks for the child StaticBody3D on layer 16 whose first child is a CollisionShape3D
            // with a box shape, and copies that box's size and offset into a mesh.
            if (child is StaticBody3D body && body.CollisionLayer == 16 && body.GetChildCount() > 0
                && body.GetChild(0) is CollisionShape3D shape && shape.Shape is BoxShape3D box)
            {
                _highlight = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = box.Size },
                    Position = shape.Position,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    MaterialOverride = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        AlbedoColor = new Color(1.0f, 0.85f, 0.2f, 0.28f),
                        NoDepthTest = true,
                    },
                };
                node.AddChild(_highlight);
                return;
            }
        }
    }

    // ---------------------------------------------------------------- Oberflaeche

    private void BuildUi()
    {
        // The full-screen root ignores the mouse, so clicks outside the panels pass through to
        // _UnhandledInput and the 3D tools.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        root.AddChild(BuildTopBar());
        root.AddChild(BuildPalette());

        _inspector = BuildInspector();
        root.AddChild(_inspector);
        _inspector.Visible = false;

        _status = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        _status.AddThemeColorOverride("font_color", new Color("fff2a8"));
        _status.AddThemeColorOverride("font_outline_color", Colors.Black);
        _status.AddThemeConstantOverride("outline_size", 6);
        _status.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        _status.GrowVertical = Control.GrowDirection.Begin;
        // The status line starts 274 px from the left, just past the 250 px palette.
        _status.OffsetLeft = 274f;
        _status.OffsetTop = -34f;
        _status.OffsetBottom = -10f;
        root.AddChild(_status);
    }

    private Control BuildTopBar()
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiStyle.Panel());
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);

        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 6);
        row.AddThemeConstantOverride("v_separation", 4);
        panel.AddChild(row);

        _title = new Label
        {
            Text = string.Format(TKeys.Tr("EDIT_TITLE"), _map.Kingdom),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _title.AddThemeColorOverride("font_color", new Color("ffd24a"));
        row.AddChild(_title);

        // Buttons are added in display order. The flow container wraps them onto more rows when
        // the window is narrow.
        AddButton(row, TKeys.Tr("EDIT_SAVE"), Save);
        AddButton(row, TKeys.Tr("EDIT_SAVE_RELOAD"), () =>
        {
            // Close runs after Save and rebuilds the game objects before the scene reload. The
            // reload uses the map's tree because the editor has been queued for deletion.
            Save();
            Close();
            _map.GetTree().ReloadCurrentScene();
        });
        AddButton(row, TKeys.Tr("EDIT_UNDO"), Undo);
        AddButton(row, TKeys.Tr("EDIT_REDO"), Redo);

        // FocusMode None keeps keyboard focus away from the check box, so shortcut keys still
        // reach _UnhandledInput.
        var grid = new CheckBox { Text = TKeys.Tr("EDIT_GRID"), ButtonPressed = _snap, FocusMode = Control.FocusModeEnum.None };
        grid.Toggled += on => _snap = on;
        row.AddChild(grid);

        var gridSize = new SpinBox
        {
            MinValue = 0.1,
            MaxValue = 5,
            Step = 0.1,
            Value = _grid,
            CustomMinimumSize = new Vector2(80, 0),
        };
        // Changing the grid only affects later snapping. Objects already placed do not move.
        gridSize.ValueChanged += value => _grid = (float)value;
        row.AddChild(gridSize);

        var autoMonsters = new CheckBox
        {
            Text = TKeys.Tr("EDIT_AUTO_MONSTERS"),
            ButtonPressed = _layout.RingZones,
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = TKeys.Tr("EDIT_AUTO_MONSTERS_TIP"),
        };
        // The flag goes into the layout and marks it dirty, without an undo step.
        autoMonsters.Toggled += on =>
        {
            _layout.RingZones = on;
            _dirty = true;
        };
        row.AddChild(autoMonsters);

        // The eraser drops the selection and the ghost, so the next click deletes instead of
        // selecting or placing.
        AddButton(row, TKeys.Tr("EDIT_ERASER"), () =>
        {
            _tool = Tool.Erase;
            ClearGhost();
            Select(null);
            SetStatus(TKeys.Tr("EDIT_S_ERASER"));
        });
        // The selection is kept in safe-zone mode. The next terrain click moves the zone.
        AddButton(row, TKeys.Tr("EDIT_SET_SAFEZONE"), () =>
        {
            _tool = Tool.SafeZone;
            ClearGhost();
            SetStatus(TKeys.Tr("EDIT_S_ZONE_CLICK"));
        });

        _zoneRadius = new SpinBox
        {
            MinValue = 5,
            MaxValue = 100,
            Step = 1,
            Value = _layout.SafeZone.Radius,
            CustomMinimumSize = new Vector2(80, 0),
            TooltipText = TKeys.Tr("EDIT_ZONE_RADIUS_TIP"),
        };
        // Every radius change rebuilds the ring mesh at once. The spin box keeps the radius
        // between 5 and 100 m.
        _zoneRadius.ValueChanged += value =>
        {
            _layout.SafeZone.Radius = (float)value;
            _dirty = true;
            UpdateZoneRing();
        };
        row.AddChild(_zoneRadius);

        AddButton(row, TKeys.Tr("EDIT_DONE"), Close);
        return panel;
    }

    private Control BuildPalette()
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(PanelWidth, 0) };
        panel.AddThemeStyleboxOverride("panel", UiStyle.Panel());
        panel.SetAnchorsPreset(Control.LayoutPreset.LeftWide);
        panel.OffsetTop = PanelTop;
        // The panel runs from 112 px below the top to 44 px above the bottom and is 250 px wide.
        panel.OffsetBottom = -44f;
        panel.OffsetRight = PanelWidth;

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        panel.AddChild(box);

        box.AddChild(new Label { Text = TKeys.Tr("EDIT_PALETTE") });

        _category = new OptionButton { CustomMinimumSize = new Vector2(0, 40) };
        foreach (var category in MapCatalog.Categories())
        {
            _category.AddItem(category);
        }

        // Picking a category reloads _entries and refills the list through SelectCategory.
        _category.ItemSelected += index => SelectCategory((int)index);
        box.AddChild(_category);

        _search = new LineEdit
        {
            PlaceholderText = TKeys.Tr("EDIT_SEARCH"),
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(0, 36),
        };
        // Each change to the search text refilters the current category.
        _search.TextChanged += _ => RefreshList();
        box.AddChild(_search);

        _list = new ItemList { SizeFlagsVertical = Control.SizeFlags.ExpandFill, SelectMode = ItemList.SelectModeEnum.Single };
        // Choosing a list entry switches to the Place tool with a new ghost through PickEntry.
        _list.ItemSelected += index => PickEntry((int)index);
        box.AddChild(_list);

        var hint = new Label { Text = TKeys.Tr("EDIT_PALETTE_HINT"), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        hint.AddThemeFontSizeOverride("font_size", 11);
        hint.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.65f));
        box.AddChild(hint);

        return panel;
    }

    private PanelContainer BuildInspector()
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(PanelWidth, 0) };
        panel.AddThemeStyleboxOverride("panel", UiStyle.Panel());
        panel.SetAnchorsPreset(Control.LayoutPreset.RightWide);
        // A negative left offset with right-wide anchors pins the 250 px inspector to the right
        // edge.
        panel.OffsetLeft = -PanelWidth;
        panel.OffsetTop = PanelTop;
        panel.OffsetBottom = -44f;

        // Scrolling vertically only, so the field rows stay within the panel width.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);

        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(box);

        _inspectorTitle = new Label { Text = TKeys.Tr("EDIT_SELECTION") };
        _inspectorTitle.AddThemeColorOverride("font_color", new Color("ffd24a"));
        box.AddChild(_inspectorTitle);

        var modes = new HBoxContainer();
        modes.AddThemeConstantOverride("separation", 4);
        // The ButtonGroup makes the three mode buttons mutually exclusive.
        var group = new ButtonGroup();

        foreach (var (mode, text) in new[]
        {
            (MapGizmo.Mode.Move, TKeys.Tr("EDIT_MODE_MOVE")),
            (MapGizmo.Mode.Rotate, TKeys.Tr("EDIT_MODE_ROTATE")),
            (MapGizmo.Mode.Scale, TKeys.Tr("EDIT_MODE_SCALE")),
        })
        {
            var button = new Button
            {
                Text = text,
                ToggleMode = true,
                ButtonGroup = group,
                ButtonPressed = mode == _gizmoMode,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0, 36),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            UiStyle.Slot(button);
            button.AddThemeFontSizeOverride("font_size", 12);
            // Each button's closure captures its own mode from the loop tuple.
            button.Pressed += () => SetGizmoMode(mode);
            modes.AddChild(button);
            _modeButtons[mode] = button;
        }

        box.AddChild(modes);

        // Rotation around other axes and per-axis scaling are offered only for props and rocks.
        // Uniform size is also offered for NPCs.
        string[] shaped = { "prop", "rock" };
        AddField(box, "X", -1000, 1000, 0.1, obj => obj.X, (obj, v) => obj.X = (float)v, null);
        AddField(box, TKeys.Tr("EDIT_F_DEPTH"), -1000, 1000, 0.1, obj => obj.Z, (obj, v) => obj.Z = (float)v, null);
        AddField(box, TKeys.Tr("EDIT_F_ELEVATION"), -20, 50, 0.05, obj => obj.YOffset, (obj, v) => obj.YOffset = (float)v, null);
        AddField(box, TKeys.Tr("EDIT_F_YAW"), -360, 360, 1, obj => obj.Yaw, (obj, v) => obj.Yaw = (float)v, null);
        AddField(box, TKeys.Tr("EDIT_F_PITCH"), -180, 180, 1, obj => obj.Pitch, (obj, v) => obj.Pitch = (float)v, shaped);
        AddField(box, TKeys.Tr("EDIT_F_ROLL"), -180, 180, 1, obj => obj.Roll, (obj, v) => obj.Roll = (float)v, shaped);
        // The size range is 0.1 to 10, while SnapSize allows gizmo results down to 0.05.
        AddField(box, TKeys.Tr("EDIT_F_SIZE"), 0.1, 10, 0.05, obj => obj.Scale, (obj, v) => obj.Scale = (float)v, shaped.Concat(new[] { "npc" }).ToArray());
        AddField(box, TKeys.Tr("EDIT_F_WIDTH"), 0.1, 10, 0.05, obj => obj.ScaleX, (obj, v) => obj.ScaleX = (float)v, shaped);
        AddField(box, TKeys.Tr("EDIT_F_HEIGHT"), 0.1, 10, 0.05, obj => obj.ScaleY, (obj, v) => obj.ScaleY = (float)v, shaped);
        AddField(box, TKeys.Tr("EDIT_F_LENGTH"), 0.1, 10, 0.05, obj => obj.ScaleZ, (obj, v) => obj.ScaleZ = (float)v, shaped);
        AddField(box, TKeys.Tr("EDIT_F_COUNT"), 1, 30, 1, obj => obj.Count, (obj, v) => obj.Count = (int)v, new[] { "spawner" });
        AddField(box, TKeys.Tr("EDIT_F_RADIUS"), 1, 80, 0.5, obj => obj.Radius, (obj, v) => obj.Radius = (float)v, new[] { "spawner", "marker" });
        AddField(box, TKeys.Tr("EDIT_F_WANDER"), 0, 40, 0.5, obj => obj.Wander, (obj, v) => obj.Wander = (float)v, new[] { "spawner" });

        _solid = new CheckBox { Text = TKeys.Tr("EDIT_SOLID"), FocusMode = Control.FocusModeEnum.None };
        // Solid changes need a full rebuild, so Modify gets rebuild true.
        _solid.Toggled += on =>
        {
            if (!_updating && _selected != null)
            {
                Modify(_selected, obj => obj.Solid = on, rebuild: true);
            }
        };
        box.AddChild(_solid);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 6);
        AddButton(actions, TKeys.Tr("EDIT_DUPLICATE"), Duplicate);
        AddButton(actions, TKeys.Tr("EDIT_DELETE"), DeleteSelected);
        box.AddChild(actions);

        var rotation = new HBoxContainer();
        rotation.AddThemeConstantOverride("separation", 6);
        // These buttons use RotateSelected, so they also turn the ghost while placing.
        AddButton(rotation, "-15°", () => RotateSelected(-RotateStep));
        AddButton(rotation, "+15°", () => RotateSelected(RotateStep));
        box.AddChild(rotation);

        return panel;
    }

    private void AddField(Container parent, string label, double min, double max, double step,
        Func<MapObject, double> get, Action<MapObject, double> set, string[] types)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label { Text = label, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });

        // AllowGreater and AllowLesser let typed values go past min and max. The limits therefore
        // mainly shape the arrow range.
        var box = new SpinBox
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            CustomMinimumSize = new Vector2(100, 0),
            AllowGreater = true,
            AllowLesser = true,
        };
        box.ValueChanged += value =>
        {
            if (!_updating && _selected != null)
            {
                // The edit goes through Modify with the usual undo grouping. The label decides
                // through RebuildNeeded whether the node is rebuilt.
                Modify(_selected, obj => set(obj, value), RebuildNeeded(label));
            }
        };
        row.AddChild(box);
        parent.AddChild(row);

        // The row is also recorded, so RefreshInspector can refill it and show or hide it by type.
        _fields.Add((row, types, get, box));
    }

    /// <summary>Anzahl und Radius aendern die Gestalt des Objekts — dafuer wird es neu gebaut.</summary>
    private static bool RebuildNeeded(string label)
    {
        // The check compares translated labels, so it matches the Count and Radius rows in
        // whatever language they were built with.
        return label == TKeys.Tr("EDIT_F_COUNT") || label == TKeys.Tr("EDIT_F_RADIUS");
    }

    private static void AddButton(Container parent, string text, Action onPressed)
    {
        // FocusMode None keeps key shortcuts working after a click, and the fixed height of 36 px
        // matches the mode buttons.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 36) };
        UiStyle.Slot(button);
        button.AddThemeFontSizeOverride("font_size", 13);
        button.Pressed += onPressed;
        parent.AddChild(button);
    }

    private void SetStatus(string text)
    {
        if (_status != null)
        {
            // Whatever message is shown, the unsaved hint is appended while _dirty is set.
            _status.Text = text + (_dirty ? "   " + TKeys.Tr("EDIT_S_UNSAVED") : string.Empty);
        }
    }

    private void SelectCategory(int index)
    {
        // The category is read back by its display text from the option button.
        var category = _category.GetItemText(index);
        _entries = MapCatalog.Entries(category);
        RefreshList();
    }

    private void RefreshList()
    {
        _list.Clear();
        // The search text is trimmed. An empty filter lists every entry of the category.
        var filter = _search.Text.Trim();

        foreach (var entry in _entries)
        {
            if (filter.Length == 0 || entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                _list.AddItem(entry.Name);
                // The metadata holds the entry's index in _entries, not its position in the
                // filtered list. For example, if only entries 4 and 9 match, list rows 0 and 1
                // carry 4 and 9.
                _list.SetItemMetadata(_list.ItemCount - 1, _entries.IndexOf(entry));
            }
        }
    }

    private void PickEntry(int listIndex)
    {
        // The list row is mapped back through its metadata to the catalog entry.
        _placing = _entries[_list.GetItemMetadata(listIndex).AsInt32()];
        _tool = Tool.Place;
        _placeYaw = 0f;
        // The selection is cleared so the gizmo hides and clicks go to placing.
        Select(null);
        RebuildGhost();
        SetStatus(string.Format(TKeys.Tr("EDIT_S_PLACING"), _placing.Name));
    }

    // ---------------------------------------------------------------- Kamera

    private void FlyCamera(float delta)
    {
        // WASD soll nicht die Kamera bewegen, solange ein Eingabefeld Fokus hat.
        if (GetViewport().GuiGetFocusOwner() is LineEdit or SpinBox)
        {
            return;
        }

        var move = Vector3.Zero;
        // The basis is built from yaw only, so W and S move horizontally whatever the pitch. Space
        // and C move straight up and down.
        var basis = new Basis(Vector3.Up, _yaw);

        if (Input.IsPhysicalKeyPressed(Key.W)) move -= basis.Z;
        if (Input.IsPhysicalKeyPressed(Key.S)) move += basis.Z;
        if (Input.IsPhysicalKeyPressed(Key.A)) move -= basis.X;
        if (Input.IsPhysicalKeyPressed(Key.D)) move += basis.X;
        if (Input.IsPhysicalKeyPressed(Key.Space)) move += Vector3.Up;
        if (Input.IsPhysicalKeyPressed(Key.C)) move -= Vector3.Up;

        // Without a pressed key the camera stays put.
        if (move.LengthSquared() <= 0f)
        {
            return;
        }

        var boost = Input.IsPhysicalKeyPressed(Key.Shift) ? FastFactor : 1f;
        // The direction is normalized, so diagonals are not faster. At 14 m/s and a 1/60 s frame,
        // the camera moves about 0.23 m per frame.
        _camera.GlobalPosition += move.Normalized() * (FlySpeed * boost) * delta;
    }

    private void ApplyCameraRotation()
    {
        // Pitch goes on X and yaw on Y, with roll always zero.
        _camera.Rotation = new Vector3(_pitch, _yaw, 0f);
    }

    /// <summary>Setzt die Kamera hinter und ueber die Auswahl und blickt auf sie herab.</summary>
    private void FocusSelected()
    {
        // The target is the object's X/Z at terrain height. Its YOffset is ignored.
        var target = new Vector3(_selected.X, TerrainHeight(_selected.X, _selected.Z), _selected.Z);
        // The offset points 10 m toward the camera's back for its current yaw. At yaw 0 the camera
        // lands 10 m toward +Z and 8 m up, looking down at 35°.
        var back = new Basis(Vector3.Up, _yaw) * new Vector3(0, 0, 1) * 10;
        _camera.GlobalPosition = target + new Vector3(0, 8, 0) + back;
        _pitch = Mathf.DegToRad(-35f);
        ApplyCameraRotation();
    }
}
