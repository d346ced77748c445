using System;

/// <summary>
/// Picks the effect an item carries and either asks for a choice or sends the
/// chosen change to the server; offline nothing is sent.
/// </summary>
public static class EffectItemActions
{
    /// <summary>True when the item is one of the effect kit items.</summary>
    public static bool Use(int index, ItemInfo info)
    {
        switch (info.Use)
        {
            case ItemUse.KingdomChange:
                EffectItemPrompt.ChooseKingdom(index);
                return true;
            case ItemUse.KingdomChangeSpecial:
                // A random look sends no kingdom, which goes out as "Black".
                SendKingdom(index, null);
                return true;
            case ItemUse.Rename:
                EffectItemPrompt.AskName(index);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Sends a kingdom pick. No pick is sent as black.</summary>
    public static void SendKingdom(int index, KingdomId? kingdom)
    {
        // Offline the pick is dropped; nothing is queued for later.
        if (!Online.Active) return;
        Online.Send(new KingdomChangeMsg
        {
            Index = index,
            Kingdom = kingdom?.ToString() ?? "Black",
        });
    }

    public static void SendName(int index, string name)
    {
        // Empty or null names are never sent, and neither is anything while offline.
        if (Online.Active && !string.IsNullOrEmpty(name))
            Online.Send(new RenameMsg { Index = index, Name = name });
    }
}
