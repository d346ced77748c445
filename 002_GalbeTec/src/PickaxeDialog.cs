using System;

/// <summary>The Blacksmith's pickaxe line in the dialog: with a pickaxe worn he offers to
/// upgrade it, without one he sells one. Nothing below the mining level.</summary>
public static class PickaxeDialog
{
    public static (string, Action)? Entry(Npc npc, Action hide, Action<Npc> openShop)
    {
        if (GameSession.Stats.Level < Mining.MinLevel) return null;
        if (PickaxeMastery.Worn(GameSession.Equipment) != null)
            return (TKeys.Tr(TKeys.PickUpgrade), () => { MiningActions.UpgradePickaxe(); hide(); });
        return (TKeys.Tr(TKeys.PickBuy), () => { hide(); openShop(npc); });
    }
}
