/*
 * Builds the localized tooltip text that explains what a usable item does. Hint works from the
 * item's static ItemInfo and picks one translation key per use kind. For gems and toggle boosts it
 * hands off to helpers that put a computed line above a generic line, with a newline between them.
 * Dynamic reads the Charge of one stack instead, so it can show a toggle's remaining time or a
 * marked teleport scroll's stored destination. Both public methods return null when no line
 * applies.
 */
using System;

// Extra tooltip lines describing what a usable item does.
public static class EffectTip
{
    /// <summary>
    /// ForgeScroll uses the dragon text only when UseAmount is positive. For chests the Id checks
    /// run before the UseAmount check, so the bundle and the pouch never get the locked text.
    /// LanguageRing shows whole hours with a floor of 1: 7200 s gives 2, and 1800 s gives 0, which
    /// is raised to 1. Any use kind not listed returns null.
    /// </summary>
    public static string Hint(ItemInfo info) => info.Use switch
    {
        ItemUse.ForgeScroll => info.UseAmount > 0
            ? string.Format(TKeys.Tr("EFFECT_TIP_DRAGON_SCROLL"), info.UseAmount)
            : TKeys.Tr("EFFECT_TIP_FORGE_SCROLL"),
        ItemUse.ForgeStone => TKeys.Tr("EFFECT_TIP_FORGE_STONE"),
        ItemUse.Gem or ItemUse.GemArmor or ItemUse.GemOre => GemHint(info),
        ItemUse.Refiner => TKeys.Tr("EFFECT_TIP_REFINER"),
        ItemUse.RebirthRespec => TKeys.Tr("EFFECT_TIP_REBIRTH_RESPEC"),
        ItemUse.SkillResetAll => TKeys.Tr("EFFECT_TIP_SKILL_RESET_ALL"),
        ItemUse.SkillResetOne => TKeys.Tr("EFFECT_TIP_SKILL_RESET_ONE"),
        ItemUse.KingdomChange => TKeys.Tr("EFFECT_TIP_KINGDOM_CHANGE"),
        ItemUse.KingdomChangeSpecial => TKeys.Tr("EFFECT_TIP_KINGDOM_CHANGE_SPECIAL"),
        ItemUse.WarHorn => TKeys.Tr("EFFECT_TIP_WAR_HORN"),
        ItemUse.Chest => TKeys.Tr(info.Id == "skillbook_bundle" ? "EFFECT_TIP_SKILLBOOK_BUNDLE"
            : info.Id == "rune_pouch" ? "EFFECT_TIP_RUNE_POUCH"
            : info.UseAmount > 0 ? "EFFECT_TIP_CHEST_LOCKED"
            : "EFFECT_TIP_CHEST"),
        ItemUse.ChestKey => TKeys.Tr("EFFECT_TIP_CHEST_KEY"),
        ItemUse.LanguageRing => string.Format(TKeys.Tr("EFFECT_TIP_LANGUAGE_RING"),
            Math.Max(1, info.BoostSeconds / 3600)),
        ItemUse.SkillChange => TKeys.Tr("EFFECT_TIP_SKILL_CHANGE"),
        ItemUse.Rename => TKeys.Tr("EFFECT_TIP_RENAME"),
        ItemUse.FirstAid => TKeys.Tr("EFFECT_TIP_FIRST_AID"),
        ItemUse.TeleportScroll => TKeys.Tr("EFFECT_TIP_TELEPORT_BLANK"),
        ItemUse.TeleportScrollMarked => TKeys.Tr("EFFECT_TIP_TELEPORT_MARKED"),
        ItemUse.ToggleBoost => ToggleHint(info),
        _ => null
    };

    private static string GemHint(ItemInfo info)
    {
        string effect = SocketTip.GemEffect(info);
        // GemArmor gets the armor key and Gem gets the weapon key; every other kind falls through
        // to the ore key.
        string kind = TKeys.Tr(info.Use switch
        {
            ItemUse.Gem => "EFFECT_TIP_GEM_WEAPON",
            ItemUse.GemArmor => "EFFECT_TIP_GEM_ARMOR",
            _ => "EFFECT_TIP_GEM_ORE"
        });
        // When the gem's effect text is empty, the result is only the kind line.
        return effect.Length > 0 ? effect + "\n" + kind : kind;
    }

    private static string ToggleHint(ItemInfo info)
    {
        // Only Speed and PartyExp boosts get a figure line, formatted from UseAmount. Other kinds
        // leave boost empty, so just the generic toggle line is returned.
        string boost = info.Boost switch
        {
            BoostKind.Speed => string.Format(TKeys.Tr("EFFECT_TIP_BOOST_SPEED"), info.UseAmount),
            BoostKind.PartyExp => string.Format(TKeys.Tr("EFFECT_TIP_BOOST_PARTY_EXP"), info.UseAmount),
            _ => string.Empty
        };
        return boost.Length > 0
            ? boost + "\n" + TKeys.Tr("EFFECT_TIP_TOGGLE")
            : TKeys.Tr("EFFECT_TIP_TOGGLE");
    }

    // Lines that depend on the individual stack: time left on a toggle
    // item, or the place stored in a marked teleport scroll.
    public static string Dynamic(ItemStack stack)
    {
        ItemInfo info = ItemDatabase.Get(stack?.ItemId);
        if (BoostRules.IsToggle(info))
        {
            // For toggle items Charge is subtracted from the full BoostSeconds, and the result is
            // clamped at zero. For example, 3600 − 4000 shows 0 rather than a negative time.
            long left = Math.Max(0L, info.BoostSeconds - stack.Charge);
            return string.Format(TKeys.Tr("EFFECT_TIP_REMAINING"), SkillLevelUi.Duration(left));
        }

        KingdomId kingdom = default;
        int map = 0;
        float x = 0f, y = 0f;
        // For marked scrolls Charge holds a packed destination. If Unpack fails, the method falls
        // through to null.
        if (info != null && info.Use == ItemUse.TeleportScrollMarked
            && TeleportScrollRules.Unpack(stack.Charge, out kingdom, out map, out x, out y))
        {
            // This relies on the formatted coordinates containing " / ", which splits them into
            // the x and y format arguments.
            string[] coords = MapCoords.Format(x, y).Split(" / ", StringSplitOptions.None);
            string name = MapNames.For(map, GameSession.Kingdom);
            // Map 3 with a name gives "3 <name>"; with an empty name it gives just "3".
            string place = name.Length > 0 ? $"{map} {name}" : map.ToString();
            return string.Format(TKeys.Tr("EFFECT_TIP_TELEPORT_PLACE"), place, coords[0], coords[1]);
        }
        return null;
    }
}
