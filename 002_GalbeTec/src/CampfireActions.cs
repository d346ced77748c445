using Godot;

/// <summary>
/// A campfire on the ground: lit from the bag in front of the hero, then fish are grilled at it
/// while he stands near. Online the server keeps the fire and reports it through OnState;
/// offline the same rules run here.
/// </summary>
public static class CampfireActions
{
    /// <summary>The fire that burns now, or null; online a copy of the server's state.</summary>
    static PlacedCampfire _fire;

    static double Now => Time.GetTicksMsec() / 1000.0;

    public static void Place(int index)
    {
        Player hero = Player.Current;
        if (hero == null) return;
        if (Online.Active)
        {
            Online.Send(new CampfirePlaceMsg { Index = index, Yaw = hero.GlobalRotation.Y });
            return;
        }
        var result = CampfireRules.Place(GameSession.Inventory, index, _fire, hero.GlobalPosition.X,
            hero.GlobalPosition.Z, hero.GlobalRotation.Y, Now, out PlacedCampfire fire);
        FishingUi.Report(CampfireRules.Code(result));
        if (result != CampfirePlaceResult.Ok) return;
        _fire = fire;
        CampfireView.Show(fire.X, fire.Z);
    }

    /// <summary>Grills the fish at a burning fire in reach; false when there is none.</summary>
    public static bool GrillHere(int index)
    {
        Player hero = Player.Current;
        if (hero == null || !CampfireRules.InRange(_fire, hero.GlobalPosition.X, hero.GlobalPosition.Z, Now))
            return false;
        // Fire -1 tells the server to use the placed fire rather than one in the bag.
        if (Online.Active) { Online.Send(new FishGrillMsg { Fish = index, Fire = -1 }); return true; }
        var result = CampfireRules.Grill(GameSession.Inventory, index, _fire, hero.GlobalPosition.X,
            hero.GlobalPosition.Z, Now, out string dish);
        if (result is FishGrillResult.Ok or FishGrillResult.FireOut)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("FISH_GRILLED") + ": " + FishingUi.Name(dish));
            Sfx.Play("pickup", 1f, 0.06f);
            if (result == FishGrillResult.FireOut)
            {
                FishingUi.Report("fish_fire_out");
                _fire = null;
                CampfireView.Hide();
            }
        }
        else FishingUi.Report(FishPrepRules.Code(result));
        return true;
    }

    /// <summary>The server's fire: where it burns and for how long, or none.</summary>
    public static void OnState(CampfireStateMsg state)
    {
        if (!state.Active)
        {
            _fire = null;
            CampfireView.Hide();
            return;
        }
        _fire = new PlacedCampfire { X = state.X, Z = state.Z, Charges = state.Charges, Until = Now + state.Seconds };
        CampfireView.Show(state.X, state.Z);
    }
}

/// <summary>The burning campfire in the world, one at a time.</summary>
public static class CampfireView
{
    static Node3D _root;

    public static bool IsShown => _root != null && GodotObject.IsInstanceValid(_root);

    /// <summary>Where the fire stands, or null while none is shown.</summary>
    public static Vector3? Where => IsShown ? _root.GlobalPosition : null;

    public static void Show(float x, float z)
    {
        Hide();
        Player hero = Player.Current;
        if (hero == null) return;
        _root = new Node3D { Name = "PlacedCampfire" };
        hero.GetParent().AddChild(_root);
        // The fire stands on the hero's ground height.
        _root.GlobalPosition = new Vector3(x, hero.GlobalPosition.Y, z);
        AdventureKit.AddCampfire(_root, Vector3.Zero, true);
    }

    public static void Hide()
    {
        if (IsShown) _root.QueueFree();
        _root = null;
    }
}
