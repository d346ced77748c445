/// <summary>
/// Die Abfrage-Namen (keine Texte). Godot sucht den Text in der gerade
/// gewählten Sprache – fehlt in Deutsch ein Eintrag, so bleibt er in English.
/// </summary>
public static class TKeys
{
    // --- Karten ------------------------------------------------------
    public const string MapSpiderDenName = "MAP_SPIDERDEN_NAME";
    /// <summary>
    /// AdventureMapName returns this key for level 16. The map-name constants in this group are,
    /// apart from string.Empty, the only values that method can return, so a new adventure map
    /// needs both a constant here and a case there. Because these fields are const, their text is
    /// copied into every compiled use. Renaming a field leaves the lookup unchanged, but changing
    /// its text breaks the match unless the translation entry changes with it.
    /// </summary>
    public const string MapOrcValleyName = "MAP_ORCVALLEY_NAME";
    /// <summary>
    /// AdventureMapName returns this key for level 17. With 15 and 16 this forms the only run of
    /// consecutive levels in that switch. After it the next mapped level is 20, so levels 18 and 19
    /// fall through to string.Empty.
    /// </summary>
    public const string MapFireLandName = "MAP_FIRELAND_NAME";
    /// <summary>
    /// This key belongs to level 22, not 18. In AdventureMapName the case for 22 is written before
    /// the cases for 20 and 21. The order does not change any result, because each constant pattern
    /// matches exactly one level.
    /// </summary>
    public const string MapIceLandName = "MAP_ICELAND_NAME";
    /// <summary>
    /// AdventureMapName returns this key for level 20. The _1 and _2 suffixes are the only
    /// difference between the two dungeon keys. Godot compares the whole key text, so each suffix
    /// needs its own translation entry.
    /// </summary>
    public const string MapSpiderDungeon1Name = "MAP_SPIDERDUNGEON_1_NAME";
    /// <summary>
    /// AdventureMapName returns this key for level 21. It is the second of the two dungeon keys, so
    /// its suffix must stay distinct from MapSpiderDungeon1Name's.
    /// </summary>
    public const string MapSpiderDungeon2Name = "MAP_SPIDERDUNGEON_2_NAME";

    // --- Portale -----------------------------------------------------
    public const string PortalSpider = "PORTAL_SPIDER";
    /// <summary>
    /// This is a separate key from PortalTempleIsle (PORTAL_TEMPLE_ISLE) further down. The lookup
    /// matches the whole text, so a translation for one never answers a request for the other.
    /// </summary>
    public const string PortalTemple = "PORTAL_TEMPLE";

    // --- Bestiarium (Tür "B") ----------------------------------------
    public const string BestiaryTitle = "BESTIARY_TITLE";
    public const string BestiaryPrestigeTitle = "BESTIARY_PRESTIGE_TITLE";
    /// <summary>
    /// The field prefix Prestige does not always give the key prefix. Only this title and
    /// BestiaryPrestigeTitle carry PRESTIGE in their text. The prestige state and kind keys use
    /// PTASK_ instead, so a search through the translation entries has to go by the value.
    /// </summary>
    public const string PrestigeTasksTitle = "PRESTIGE_TASKS_TITLE";
    /// <summary>
    /// There are five filter labels: tier, rank, map, kind and state. BestiaryAll and
    /// BestiaryNoTier below are their own keys with their own translation entries. They are not
    /// derived from the filter keys.
    /// </summary>
    public const string BestiaryFilterTier = "BESTIARY_FILTER_TIER";
    public const string BestiaryFilterRank = "BESTIARY_FILTER_RANK";
    public const string BestiaryFilterMap = "BESTIARY_FILTER_MAP";
    public const string BestiaryFilterKind = "BESTIARY_FILTER_KIND";
    public const string BestiaryFilterState = "BESTIARY_FILTER_STATE";
    public const string BestiaryAll = "BESTIARY_ALL";
    public const string BestiaryNoTier = "BESTIARY_NO_TIER";
    /// <summary>
    /// This is the only state key under the BESTIARY_ prefix. The three state keys that follow
    /// (open, done, claimed) belong to the PTASK_ family, even though they sit in this block.
    /// </summary>
    public const string BestiaryStateUnlocked = "BESTIARY_STATE_UNLOCKED";
    /// <summary>
    /// The field name starts with Prestige, but the text starts with PTASK_STATE_. The same holds
    /// for PrestigeStateDone and PrestigeStateClaimed, so the translation entries must be written
    /// under PTASK_.
    /// </summary>
    public const string PrestigeStateOpen = "PTASK_STATE_OPEN";
    public const string PrestigeStateDone = "PTASK_STATE_DONE";
    public const string PrestigeStateClaimed = "PTASK_STATE_CLAIMED";
    public const string BestiaryRankN = "BESTIARY_RANK_N";
    public const string BestiaryBoss = "BESTIARY_BOSS";
    public const string BestiaryKills = "BESTIARY_KILLS";
    public const string BestiaryTierLine = "BESTIARY_TIER_LINE";
    public const string BestiaryLockedAt = "BESTIARY_LOCKED_AT";
    public const string BestiaryImageAt = "BESTIARY_IMAGE_AT";
    /// <summary>
    /// The place, drops and teleport entries each come as a plain key plus an _AT key, and
    /// BestiaryPlace also has a _RING key. Every variant is a distinct lookup. Translating only the
    /// plain form leaves the _AT form without a text in that language.
    /// </summary>
    public const string BestiaryPlace = "BESTIARY_PLACE";
    public const string BestiaryPlaceRing = "BESTIARY_PLACE_RING";
    public const string BestiaryPlaceAt = "BESTIARY_PLACE_AT";
    public const string BestiaryDrops = "BESTIARY_DROPS";
    public const string BestiaryDropsAt = "BESTIARY_DROPS_AT";
    /// <summary>
    /// The drops keys come in three variants: BESTIARY_DROPS, BESTIARY_DROPS_AT and
    /// BESTIARY_DROPS_NONE. Each one is looked up separately.
    /// </summary>
    public const string BestiaryDropsNone = "BESTIARY_DROPS_NONE";
    public const string BestiaryTeleport = "BESTIARY_TELEPORT";
    public const string BestiaryTeleportAt = "BESTIARY_TELEPORT_AT";
    /// <summary>
    /// This is the third teleport variant, next to BESTIARY_TELEPORT and BESTIARY_TELEPORT_AT, and
    /// it has its own entry. As with the other bestiary keys, the text is the field name split at
    /// each capital letter and written in upper case.
    /// </summary>
    public const string BestiaryTeleportUsed = "BESTIARY_TELEPORT_USED";
    public const string BestiaryCardHint = "BESTIARY_CARD_HINT";
    public const string BestiaryEmpty = "BESTIARY_EMPTY";

    // --- Prestige-Tasks ------------------------------------------------
    public const string PrestigeKindCharacter = "PTASK_KIND_CHARACTER";
    /// <summary>
    /// The three prestige task kinds are character, event and monster. All three use PTASK_KIND_,
    /// not the PRESTIGE_ spelling of the field names.
    /// </summary>
    public const string PrestigeKindEvent = "PTASK_KIND_EVENT";
    public const string PrestigeKindMonster = "PTASK_KIND_MONSTER";
    public const string PrestigeClaim = "PTASK_CLAIM";
    /// <summary>
    /// PrestigeReward and PrestigeRewardTitle are two independent keys (PTASK_REWARD and
    /// PTASK_REWARD_TITLE). One text does not fall back to the other.
    /// </summary>
    public const string PrestigeReward = "PTASK_REWARD";
    public const string PrestigeRewardTitle = "PTASK_REWARD_TITLE";
    public const string PrestigeClasses = "PTASK_CLASSES";

    /// <summary>
    /// The language books come in four colours: yellow, red, blue and neutral. These match four of
    /// the five kingdom keys further down, and no black variant exists here. A parallel set with
    /// PRO instead of PERF follows at ItemLangProBookYellow.
    /// </summary>
    public const string ItemLangPerfBookYellow = "ITEM_LANG_PERF_BOOK_YELLOW";
    public const string ItemLangPerfBookRed = "ITEM_LANG_PERF_BOOK_RED";
    public const string ItemLangPerfBookBlue = "ITEM_LANG_PERF_BOOK_BLUE";
    public const string ItemLangPerfBookNeutral = "ITEM_LANG_PERF_BOOK_NEUTRAL";
    /// <summary>
    /// Riding, pet and fishing books each have keys numbered 1 to 3. The alchemy books are split
    /// up: 1 is here, and 2 and 3 follow the rune pouch keys. Declaration order inside the class
    /// has no effect on lookups.
    /// </summary>
    public const string ItemRidingBook1 = "ITEM_RIDING_BOOK_1";
    public const string ItemRidingBook2 = "ITEM_RIDING_BOOK_2";
    public const string ItemRidingBook3 = "ITEM_RIDING_BOOK_3";
    public const string ItemPetBook1 = "ITEM_PET_BOOK_1";
    public const string ItemPetBook2 = "ITEM_PET_BOOK_2";
    public const string ItemPetBook3 = "ITEM_PET_BOOK_3";
    public const string ItemFishingBook1 = "ITEM_FISHING_BOOK_1";
    public const string ItemFishingBook2 = "ITEM_FISHING_BOOK_2";
    public const string ItemFishingBook3 = "ITEM_FISHING_BOOK_3";
    public const string ItemAlchemyBook1 = "ITEM_ALCHEMY_BOOK_1";
    /// <summary>
    /// The bundle has a name key and a separate EFFECT_TIP_ key for its tooltip, as does the rune
    /// pouch below. Changing one text leaves the other untouched.
    /// </summary>
    public const string ItemSkillbookBundle = "ITEM_SKILLBOOK_BUNDLE";
    public const string EffectTipSkillbookBundle = "EFFECT_TIP_SKILLBOOK_BUNDLE";
    public const string ItemRunePouch = "ITEM_RUNE_POUCH";
    public const string EffectTipRunePouch = "EFFECT_TIP_RUNE_POUCH";
    /// <summary>
    /// This continues the alchemy book numbering that started with ItemAlchemyBook1 above. The two
    /// blocks together give the same 1 to 3 range as the riding, pet and fishing books.
    /// </summary>
    public const string ItemAlchemyBook2 = "ITEM_ALCHEMY_BOOK_2";
    public const string ItemAlchemyBook3 = "ITEM_ALCHEMY_BOOK_3";
    /// <summary>
    /// These four FISH_FIRE_ keys are separate from FishFireOut (FISH_FIRE_OUT), which appears much
    /// later with the other fishing keys. All five share the prefix, and each has its own entry.
    /// </summary>
    public const string FishFirePlaced = "FISH_FIRE_PLACED";
    public const string FishFireAlready = "FISH_FIRE_ALREADY";
    public const string FishFireFar = "FISH_FIRE_FAR";
    public const string FishFireHint = "FISH_FIRE_HINT";

    /// <summary>
    /// There are nine named boots here. ItemBootsLeather, declared in the items block further down,
    /// belongs to the same ITEM_BOOTS_ family.
    /// </summary>
    public const string ItemBootsPatched = "ITEM_BOOTS_PATCHED";
    public const string ItemBootsPlate = "ITEM_BOOTS_PLATE";
    public const string ItemBootsSnake = "ITEM_BOOTS_SNAKE";
    public const string ItemBootsPoison = "ITEM_BOOTS_POISON";
    public const string ItemBootsIce = "ITEM_BOOTS_ICE";
    public const string ItemBootsGuard = "ITEM_BOOTS_GUARD";
    public const string ItemBootsFrost = "ITEM_BOOTS_FROST";
    public const string ItemBootsLion = "ITEM_BOOTS_LION";
    public const string ItemBootsPegasus = "ITEM_BOOTS_PEGASUS";
    /// <summary>
    /// Three keys look alike but are distinct texts: CHAR_DELETE_CANCEL here,
    /// CHAR_DELETE_CODE_CANCEL (field CharDeleteCodeBack) and CHAR_DELETE_CANCELLED. A search by
    /// field name will not find the second one.
    /// </summary>
    public const string CharDeleteCancel = "CHAR_DELETE_CANCEL";

    // Löschen mit Geheimcode.
    public const string CharDeleteCodeTitle = "CHAR_DELETE_CODE_TITLE";
    public const string CharDeleteCodeHint = "CHAR_DELETE_CODE_HINT";
    public const string CharDeleteCodeOk = "CHAR_DELETE_CODE_OK";

    /// <summary>
    /// The field says Back, but the key text says CODE_CANCEL. Translation entries must use the
    /// value, CHAR_DELETE_CODE_CANCEL.
    /// </summary>
    public const string CharDeleteCodeBack = "CHAR_DELETE_CODE_CANCEL";
    public const string CharDeleteNoCode = "CHAR_DELETE_NO_CODE";
    public const string CharDeleteCodeWrong = "CHAR_DELETE_CODE_WRONG";
    public const string CharDeleteCodeLocked = "CHAR_DELETE_CODE_LOCKED";
    /// <summary>
    /// The keys from CharDeleteNoCode to CharDeletePending are outcome texts, one per result. There
    /// is no shared fallback among them, so each needs a translation of its own.
    /// </summary>
    public const string CharDeleteTooMany = "CHAR_DELETE_TOO_MANY";
    public const string CharDeleteStarted = "CHAR_DELETE_STARTED";
    public const string CharDeleteCancelled = "CHAR_DELETE_CANCELLED";
    public const string CharDeletePending = "CHAR_DELETE_PENDING";

    // --- Chat --------------------------------------------------------
    public const string ChatChNormal = "CHAT_CH_NORMAL";
    /// <summary>
    /// The hint key sits between the channel names but is not one of them. The six channel keys are
    /// normal, kingdom, guild, party, gm and king. All use CHAT_CH_, while the hint uses
    /// CHAT_CHANNEL_.
    /// </summary>
    public const string ChatChannelHint = "CHAT_CHANNEL_HINT";
    public const string ChatChKingdom = "CHAT_CH_KINGDOM";
    public const string ChatChGuild = "CHAT_CH_GUILD";
    public const string ChatChParty = "CHAT_CH_PARTY";
    public const string ChatChGm = "CHAT_CH_GM";
    public const string ChatChKing = "CHAT_CH_KING";
    public const string ChatHelp = "CHAT_HELP";
    /// <summary>
    /// CHAT_ERR_NO_GUILD, COMMUNITY_NO_GUILD, CHAR_NO_GUILD and GUILD_NOT_IN are four different
    /// keys. Reusing one in another place shows that place's translation, not a shared one.
    /// </summary>
    public const string ChatErrNoGuild = "CHAT_ERR_NO_GUILD";
    public const string ChatErrNoParty = "CHAT_ERR_NO_PARTY";
    public const string ChatErrNotStaff = "CHAT_ERR_NOT_STAFF";
    public const string ChatErrNoKing = "CHAT_ERR_NO_KING";
    public const string ChatErrRate = "CHAT_ERR_RATE";
    /// <summary>
    /// MountErrRiding is declared under the chat heading but uses the MOUNT_ prefix. The section
    /// headings group nothing for the compiler or for Godot.
    /// </summary>
    public const string MountErrRiding = "MOUNT_ERR_RIDING";

    /// <summary>
    /// The LANG_READ_ outcomes (advanced, progress, failed, waiting, max, no exp) have parallels in
    /// the MINE_, PROF_ and SKILL_LV_ families further down. Each family keeps its own keys, so the
    /// same outcome can be worded differently per system.
    /// </summary>
    public const string LangReadAdvanced = "LANG_READ_ADVANCED";
    public const string LangReadProgress = "LANG_READ_PROGRESS";
    public const string LangReadFailed = "LANG_READ_FAILED";
    public const string LangReadWaiting = "LANG_READ_WAITING";
    public const string LangReadOwn = "LANG_READ_OWN";
    public const string LangReadMax = "LANG_READ_MAX";
    public const string LangReadNoExp = "LANG_READ_NO_EXP";
    public const string LangReadNeedPro = "LANG_READ_NEED_PRO";   // neu
    public const string LangReadNeedRank = "LANG_READ_NEED_RANK"; // alt
    /// <summary>
    /// LANG_NATIVE stands alone, with no LANG_READ_ or LANG_STAGE_ prefix.
    /// </summary>
    public const string LangNative = "LANG_NATIVE";

    // --- Sprachen (Sprache & Fortschritt) ---
    public const string LangBooksLine = "LANG_BOOKS_LINE";
    /// <summary>
    /// There are four stage keys: none, read, learn-write and write. The third carries two words,
    /// LEARN_WRITE, in its text.
    /// </summary>
    public const string LangStageNone = "LANG_STAGE_NONE";
    public const string LangStageRead = "LANG_STAGE_READ";
    public const string LangStageLearnWrite = "LANG_STAGE_LEARN_WRITE";
    public const string LangStageWrite = "LANG_STAGE_WRITE";
    /// <summary>
    /// These are the PRO counterparts of the PERF language books above, in the same four colours.
    /// Both sets are listed separately, and none of the eight keys is derived from another.
    /// </summary>
    public const string ItemLangProBookYellow = "ITEM_LANG_PRO_BOOK_YELLOW";
    public const string ItemLangProBookRed = "ITEM_LANG_PRO_BOOK_RED";
    public const string ItemLangProBookBlue = "ITEM_LANG_PRO_BOOK_BLUE";
    public const string ItemLangProBookNeutral = "ITEM_LANG_PRO_BOOK_NEUTRAL";
    public const string ChatCompactToggle = "CHAT_COMPACT_TOGGLE";
    /// <summary>
    /// There are four comet call difficulties: easy, medium, hard and mythic. Each is a fixed key,
    /// and nothing in this class maps a number or level to them.
    /// </summary>
    public const string ItemCometCallEasy = "ITEM_COMET_CALL_EASY";
    public const string ItemCometCallMedium = "ITEM_COMET_CALL_MEDIUM";
    public const string ItemCometCallHard = "ITEM_COMET_CALL_HARD";
    public const string ItemCometCallMythic = "ITEM_COMET_CALL_MYTHIC";
    public const string CometCallTip = "COMET_CALL_TIP";
    /// <summary>
    /// There are seven COMET_CALL_ERR_ keys, from NONE to ROOM. Each is its own entry, so an
    /// untranslated one reaches the screen on its own, with no shared error text behind it.
    /// </summary>
    public const string CometCallErrNone = "COMET_CALL_ERR_NONE";
    public const string CometCallErrMap = "COMET_CALL_ERR_MAP";
    public const string CometCallErrSafe = "COMET_CALL_ERR_SAFE";
    public const string CometCallErrWait = "COMET_CALL_ERR_WAIT";
    public const string CometCallErrOwn = "COMET_CALL_ERR_OWN";
    public const string CometCallErrFull = "COMET_CALL_ERR_FULL";
    public const string CometCallErrRoom = "COMET_CALL_ERR_ROOM";

    // --- Freunde & Blockliste ----------------------------------------
    public const string CommunityTitle = "COMMUNITY_TITLE";
    /// <summary>
    /// The friends and blocked tabs have matching empty-list keys further down
    /// (COMMUNITY_EMPTY_FRIENDS and COMMUNITY_EMPTY_BLOCKED), which must be translated as pairs.
    /// </summary>
    public const string CommunityTabFriends = "COMMUNITY_TAB_FRIENDS";
    public const string CommunityTabBlocked = "COMMUNITY_TAB_BLOCKED";
    public const string CommunityNoGuild = "COMMUNITY_NO_GUILD";
    public const string CommunityNameHint = "COMMUNITY_NAME_HINT";
    public const string CommunityAdd = "COMMUNITY_ADD";
    public const string CommunityRemove = "COMMUNITY_REMOVE";
    public const string CommunityRemoveSure = "COMMUNITY_REMOVE_SURE";
    /// <summary>
    /// This key and the other COMMUNITY_ keys are separate from the FRIEND_ result keys below. The
    /// community entries are labels, and the FRIEND_ group holds one key per request outcome.
    /// </summary>
    public const string CommunityOnlineCount = "COMMUNITY_ONLINE_COUNT";
    public const string CommunityClickHint = "COMMUNITY_CLICK_HINT";
    public const string CommunityEmptyFriends = "COMMUNITY_EMPTY_FRIENDS";
    public const string CommunityEmptyBlocked = "COMMUNITY_EMPTY_BLOCKED";
    /// <summary>
    /// COMMUNITY_GUILD_EMPTY and COMMUNITY_GUILD_ALONE are two different texts. Translating one
    /// does not cover the other.
    /// </summary>
    public const string CommunityGuildEmpty = "COMMUNITY_GUILD_EMPTY";
    public const string CommunityGuildAlone = "COMMUNITY_GUILD_ALONE";
    public const string CommunityBlockedHint = "COMMUNITY_BLOCKED_HINT";
    public const string CommunityOnlyOnline = "COMMUNITY_ONLY_ONLINE";

    // --- Freundschaftsanfrage ----------------------------------------
    public const string FriendRequestTitle = "FRIEND_REQUEST_TITLE";
    /// <summary>
    /// The request title and text are two keys, the same split used for party, duel, trade and war
    /// invitations further down.
    /// </summary>
    public const string FriendRequestText = "FRIEND_REQUEST_TEXT";
    /// <summary>
    /// There are sixteen outcome keys, from FRIEND_SENT to FRIEND_INVALID. FRIEND_FULL and
    /// FRIEND_THEIR_FULL are distinct, so the own-list case and the other-list case each need a
    /// text.
    /// </summary>
    public const string FriendSent = "FRIEND_SENT";
    public const string FriendAdded = "FRIEND_ADDED";
    public const string FriendRemoved = "FRIEND_REMOVED";
    public const string FriendDeclined = "FRIEND_DECLINED";
    public const string FriendExpired = "FRIEND_EXPIRED";
    public const string FriendNotOnline = "FRIEND_NOT_ONLINE";
    public const string FriendSelf = "FRIEND_SELF";
    public const string FriendAlready = "FRIEND_ALREADY";
    public const string FriendPending = "FRIEND_PENDING";
    public const string FriendFull = "FRIEND_FULL";
    public const string FriendTheirFull = "FRIEND_THEIR_FULL";
    public const string FriendBusy = "FRIEND_BUSY";
    public const string FriendRate = "FRIEND_RATE";
    public const string FriendYouBlocked = "FRIEND_YOU_BLOCKED";
    public const string FriendNotFound = "FRIEND_NOT_FOUND";
    public const string FriendInvalid = "FRIEND_INVALID";

    /// <summary>
    /// This is the friend entry of the player menu. The other PLAYER_MENU_ keys (party, guild,
    /// whisper, trade, block, unblock) come later, and duel and attack come near the end. Their
    /// spread through the class has no effect on lookups.
    /// </summary>
    public const string PlayerMenuFriend = "PLAYER_MENU_FRIEND";
    public const string MenuStart = "MENU_START";
    public const string MenuQuit = "MENU_QUIT";
    /// <summary>
    /// The COMMON_ keys form a small generic set. ButtonCancel (BUTTON_CANCEL) and WarYes/WarNo are
    /// separate keys and do not reuse these.
    /// </summary>
    public const string CommonBack = "COMMON_BACK";
    public const string CommonYes = "COMMON_YES";
    public const string CommonNo = "COMMON_NO";
    public const string KingdomSelectTitle = "KINGDOM_SELECT_TITLE";

    // --- Spielablauf: Königreich, Klasse, Charakter -------------------
    public const string KingdomYellowName = "KINGDOM_YELLOW_NAME";
    /// <summary>
    /// Yellow, red and blue each have a _NAME and a _DESC key. Neutral has _NAME and _SOON instead
    /// of a description, and black has _NAME and _HINT.
    /// </summary>
    public const string KingdomYellowDesc = "KINGDOM_YELLOW_DESC";
    public const string KingdomRedName = "KINGDOM_RED_NAME";
    public const string KingdomRedDesc = "KINGDOM_RED_DESC";
    public const string KingdomBlueName = "KINGDOM_BLUE_NAME";
    public const string KingdomBlueDesc = "KINGDOM_BLUE_DESC";
    public const string KingdomNeutralName = "KINGDOM_NEUTRAL_NAME";
    /// <summary>
    /// There is no KINGDOM_NEUTRAL_DESC key in this class, so any text for the neutral kingdom
    /// beyond its name comes from KINGDOM_NEUTRAL_SOON.
    /// </summary>
    public const string KingdomNeutralSoon = "KINGDOM_NEUTRAL_SOON";
    public const string KingdomBlackName = "KINGDOM_BLACK_NAME";
    public const string KingdomBlackHint = "KINGDOM_BLACK_HINT";
    public const string KingdomChoose = "KINGDOM_CHOOSE";
    public const string KingdomSelectHint = "KINGDOM_SELECT_HINT";
    /// <summary>
    /// There are four classes: warrior, ninja, mage and necromancer, each with a _NAME and a _DESC
    /// key. The class-path keys further down use NECRO, not NECROMANCER, for the same class.
    /// </summary>
    public const string ClassSelectTitle = "CLASS_SELECT_TITLE";
    public const string ClassSelectHint = "CLASS_SELECT_HINT";
    public const string ClassWarriorName = "CLASS_WARRIOR_NAME";
    public const string ClassWarriorDesc = "CLASS_WARRIOR_DESC";
    public const string ClassNinjaName = "CLASS_NINJA_NAME";
    public const string ClassNinjaDesc = "CLASS_NINJA_DESC";
    public const string ClassMageName = "CLASS_MAGE_NAME";
    public const string ClassMageDesc = "CLASS_MAGE_DESC";
    public const string ClassNecromancerName = "CLASS_NECROMANCER_NAME";
    public const string ClassNecromancerDesc = "CLASS_NECROMANCER_DESC";
    /// <summary>
    /// The name placeholder and the start button are part of character creation. They are separate
    /// from the character-select keys under CHAR_ later.
    /// </summary>
    public const string NamePlaceholder = "NAME_PLACEHOLDER";
    public const string CharStart = "CHAR_START";
    public const string HudHelpKeyboard = "HUD_HELP_KEYBOARD";

    // --- Reittiere & Begleiter ----------------------------------------
    public const string MountNone = "MOUNT_NONE";
    /// <summary>
    /// There are over twenty MOUNT_ keys in this group. The later MOUNT_CALL_ keys and the keys
    /// MountName and MountBio build at run time share the same MOUNT_ prefix.
    /// </summary>
    public const string MountTooFar = "MOUNT_TOO_FAR";
    public const string MountTitle = "MOUNT_TITLE";
    public const string MountCardMount = "MOUNT_CARD_MOUNT";
    public const string MountCardPet = "MOUNT_CARD_PET";
    public const string MountCardSoon = "MOUNT_CARD_SOON";
    public const string MountNoPets = "MOUNT_NO_PETS";
    public const string MountSelect = "MOUNT_SELECT";
    public const string MountDeselect = "MOUNT_DESELECT";
    public const string MountSummon = "MOUNT_SUMMON";
    public const string MountDismiss = "MOUNT_DISMISS";
    public const string MountCage = "MOUNT_CAGE";
    public const string MountLockedHint = "MOUNT_LOCKED_HINT";
    /// <summary>
    /// MOUNT_TIME_FORMAT is a separate key from MOUNT_NO_TIME and MOUNT_TIME_OVER. Each of the
    /// three time texts is translated on its own.
    /// </summary>
    public const string MountTimeFormat = "MOUNT_TIME_FORMAT";
    public const string MountNoTime = "MOUNT_NO_TIME";
    public const string MountTimeOver = "MOUNT_TIME_OVER";
    public const string MountUnlocked = "MOUNT_UNLOCKED";
    public const string MountAlready = "MOUNT_ALREADY";
    public const string MountCaged = "MOUNT_CAGED";
    public const string MountCageNotFull = "MOUNT_CAGE_NOT_FULL";
    public const string MountSelected = "MOUNT_SELECTED";

    /// <summary>
    /// HUD_HELP_GAMEPAD pairs with HUD_HELP_KEYBOARD declared above. Both need an entry per
    /// language.
    /// </summary>
    public const string HudHelpGamepad = "HUD_HELP_GAMEPAD";
    public const string TestHero = "TEST_HERO";
    public const string HudLevel = "HUD_LEVEL";
    public const string HudMenuCharacter = "HUD_MENU_CHARACTER";
    public const string HudMenuSkills = "HUD_MENU_SKILLS";
    public const string InventoryTitle = "INVENTORY_TITLE";
    /// <summary>
    /// These BONUS_ keys are distinct from BonusBoost (BONUS_BOOST) and from the Bonus fields near
    /// the end, whose text begins with IB_. The field prefix alone does not tell which family a key
    /// is in.
    /// </summary>
    public const string BonusExp = "BONUS_EXP";
    public const string BonusSpeed = "BONUS_SPEED";
    public const string BonusAttack = "BONUS_ATTACK";
    public const string MonsterDog = "MONSTER_DOG";

    /// <summary>
    /// MONSTER_DAEMON sits next to the CombatX keys but belongs to the MONSTER_ family, with
    /// MONSTER_DOG just above and many more in the later monster blocks.
    /// </summary>
    public const string MonsterDaemon = "MONSTER_DAEMON";
    public const string CombatLevelUp = "COMBAT_LEVEL_UP";
    public const string CombatDefeated = "COMBAT_DEFEATED";
    public const string CombatExp = "COMBAT_EXP";
    public const string StatStrength = "STAT_STRENGTH";
    public const string StatIntelligence = "STAT_INTELLIGENCE";
    public const string StatDefense = "STAT_DEFENSE";
    public const string StatVitality = "STAT_VITALITY";
    public const string StatPoints = "STAT_POINTS";
    public const string StatSkillPoints = "STAT_SKILL_POINTS";
    public const string NpcStorekeeper = "NPC_STOREKEEPER";
    public const string NpcBiologist = "NPC_BIOLOGIST";
    public const string NpcTeacher = "NPC_TEACHER";
    public const string DialogGreetTeacher = "DIALOG_GREET_TEACHER";
    public const string NpcGuard = "NPC_GUARD";
    /// <summary>
    /// NPC_MISSING is one key among the NPC_ names. Nothing in this class picks it automatically
    /// when another NPC key is absent.
    /// </summary>
    public const string NpcMissing = "NPC_MISSING";
    public const string DialogGreetGuard = "DIALOG_GREET_GUARD";
    /// <summary>
    /// GUILD_FOUND_AT_GUARD has a counterpart, GUILD_DISBAND_AT_GUARD, much further down. The two
    /// are separate entries.
    /// </summary>
    public const string GuildFoundAtGuard = "GUILD_FOUND_AT_GUARD";

    public const string DialogGreetStorekeeper = "DIALOG_GREET_STOREKEEPER";
    public const string DialogGreetBiologist = "DIALOG_GREET_BIOLOGIST";
    /// <summary>
    /// The dialog buttons (decline, later, trade, close, accept, turn in, not done) are shared
    /// DIALOG_ keys, unlike the per-NPC DIALOG_GREET_ keys.
    /// </summary>
    public const string DialogDecline = "DIALOG_DECLINE";
    public const string DialogLater = "DIALOG_LATER";
    public const string MenuResume = "MENU_RESUME";
    public const string MenuToMain = "MENU_TO_MAIN";
    public const string MenuTitle = "MENU_TITLE";
    /// <summary>
    /// SHOP_SELL is declared here, while SHOP_BUY, SHOP_SOLD and the other SHOP_ keys come further
    /// down. All of them are plain entries.
    /// </summary>
    public const string ShopSell = "SHOP_SELL";
    public const string TradeTitle = "TRADE_TITLE";
    public const string TradeConfirm = "TRADE_CONFIRM";
    public const string TradePartner = "TRADE_PARTNER";

    // --- Quests ------------------------------------------------------
    public const string QuestTitle = "QUEST_TITLE";
    /// <summary>
    /// QUEST_NONE pairs with QUEST_TITLE, declared just before this line at the section start.
    /// </summary>
    public const string QuestNone = "QUEST_NONE";

    /// <summary>
    /// SKILL_PATH_A and SKILL_PATH_B are the only path keys with letter suffixes. The class-path
    /// keys use BODY, MIND, MELEE and so on instead.
    /// </summary>
    public const string SkillPathA = "SKILL_PATH_A";
    public const string SkillPathB = "SKILL_PATH_B";
    /// <summary>
    /// STAT_HP to STAT_REDUCTION extend the STAT_ family started by STAT_STRENGTH above. Dodge,
    /// crit and speed come later.
    /// </summary>
    public const string StatHp = "STAT_HP";
    public const string StatSp = "STAT_SP";
    public const string StatAttack = "STAT_ATTACK";
    public const string StatMagicAttack = "STAT_MAGIC_ATTACK";
    public const string StatReduction = "STAT_REDUCTION";
    public const string BonusBoost = "BONUS_BOOST";
    public const string CombatBoost = "COMBAT_BOOST";
    /// <summary>
    /// There are three server keys here: name, offline and time. The server-select texts
    /// (SERVER_TITLE, SERVER_ENTER and more) appear later under the character-select block.
    /// </summary>
    public const string ServerName = "SERVER_NAME";
    public const string ServerOffline = "SERVER_OFFLINE";
    public const string ServerTime = "SERVER_TIME";
    public const string GroupTitle = "GROUP_TITLE";
    /// <summary>
    /// The field is spelled MiniMapTitle, but the text is MINIMAP_TITLE, the same spelling as
    /// MinimapPosition (MINIMAP_POSITION) later.
    /// </summary>
    public const string MiniMapTitle = "MINIMAP_TITLE";
    public const string ChatPlaceholder = "CHAT_PLACEHOLDER";
    /// <summary>
    /// QUEST_DEMO_DOGS is separate from the QUEST_DOGS_TITLE, QUEST_DOGS_OFFER and QUEST_DOGS_DONE
    /// keys further down. Each of the four is its own entry.
    /// </summary>
    public const string QuestDemoDogs = "QUEST_DEMO_DOGS";

    // --- Items (Künstler-Teil, aus data/items.json name_key) -------
    public const string ItemSwordRusty = "ITEM_SWORD_RUSTY";
    /// <summary>
    /// Under the existing note these keys come from item data. If a data entry's key text differs
    /// here by even a letter or an underscore, the lookup finds no translation.
    /// </summary>
    public const string ItemSwordIron = "ITEM_SWORD_IRON";
    public const string ItemArmorLeather = "ITEM_ARMOR_LEATHER";
    public const string ItemArmorIron = "ITEM_ARMOR_IRON";
    public const string ItemHelmetCap = "ITEM_HELMET_CAP";
    public const string ItemBootsLeather = "ITEM_BOOTS_LEATHER";
    public const string ItemPotionHp = "ITEM_POTION_HP";
    public const string ItemPotionSp = "ITEM_POTION_SP";
    public const string ItemFang = "ITEM_FANG";
    public const string ItemHorn = "ITEM_HORN";
    /// <summary>
    /// With SLOT_BELT and SLOT_ARROWS further down, ten SLOT_ keys exist. Eight of them are in this
    /// run.
    /// </summary>
    public const string SlotWeapon = "SLOT_WEAPON";
    public const string SlotArmor = "SLOT_ARMOR";
    public const string SlotHelmet = "SLOT_HELMET";
    public const string SlotBoots = "SLOT_BOOTS";
    public const string SlotBracelet = "SLOT_BRACELET";
    public const string SlotNecklace = "SLOT_NECKLACE";
    public const string SlotEarring = "SLOT_EARRING";
    public const string SlotShield = "SLOT_SHIELD";
    /// <summary>
    /// The two section headings and the dodge stat sit between the slot keys and the character tab
    /// keys. Group order inside the class has no effect.
    /// </summary>
    public const string StatSectionStatus = "STAT_SECTION_STATUS";
    public const string StatSectionTraits = "STAT_SECTION_TRAITS";
    public const string StatDodge = "STAT_DODGE";
    public const string CharTabStatus = "CHAR_TAB_STATUS";
    public const string CharTabBonus = "CHAR_TAB_BONUS";
    public const string CharNoGuild = "CHAR_NO_GUILD";
    public const string CharExp = "CHAR_EXP";
    public const string CharExpNeeded = "CHAR_EXP_NEEDED";
    public const string CharBonusNone = "CHAR_BONUS_NONE";
    /// <summary>
    /// The guild keys in this block are one part of the GUILD_ family. More guild keys (ranks,
    /// bank, skills, errors) come much later, and they share the same prefix.
    /// </summary>
    public const string GuildTitle = "GUILD_TITLE";
    public const string GuildCreate = "GUILD_CREATE";
    public const string GuildNameHint = "GUILD_NAME_HINT";
    public const string GuildPlayerHint = "GUILD_PLAYER_HINT";
    public const string GuildInvite = "GUILD_INVITE";
    public const string GuildLeave = "GUILD_LEAVE";
    public const string GuildDisband = "GUILD_DISBAND";
    public const string GuildKick = "GUILD_KICK";
    public const string GuildPromote = "GUILD_PROMOTE";
    public const string GuildDemote = "GUILD_DEMOTE";
    /// <summary>
    /// There are three fixed rank keys: leader, officer and member. GUILD_RANK_N and
    /// GUILD_RANK_NAME_HINT later are separate entries that do not replace these.
    /// </summary>
    public const string GuildRankLeader = "GUILD_RANK_LEADER";
    public const string GuildRankOfficer = "GUILD_RANK_OFFICER";
    public const string GuildRankMember = "GUILD_RANK_MEMBER";
    public const string GuildNotice = "GUILD_NOTICE";
    public const string GuildSave = "GUILD_SAVE";
    public const string GuildAccept = "GUILD_ACCEPT";
    public const string GuildDecline = "GUILD_DECLINE";
    public const string GuildInvitedBy = "GUILD_INVITED_BY";
    public const string GuildMembers = "GUILD_MEMBERS";
    public const string GuildRights = "GUILD_RIGHTS";
    public const string GuildCreated = "GUILD_CREATED";
    public const string GuildAlready = "GUILD_ALREADY";
    public const string GuildNotIn = "GUILD_NOT_IN";
    public const string GuildNoRight = "GUILD_NO_RIGHT";
    public const string GuildNameBad = "GUILD_NAME_BAD";
    public const string GuildFull = "GUILD_FULL";
    public const string GuildLeft = "GUILD_LEFT";
    public const string GuildKicked = "GUILD_KICKED";
    public const string GuildJoined = "GUILD_JOINED";
    public const string GuildDisbanded = "GUILD_DISBANDED";
    public const string GuildNoInvite = "GUILD_NO_INVITE";
    public const string GuildHelp = "GUILD_HELP";
    /// <summary>
    /// UPDATE_RETRY, UPDATE_NEED_INTERNET and UPDATE_APP_OLD continue this group after the tip keys
    /// below.
    /// </summary>
    public const string UpdateTitle = "UPDATE_TITLE";
    public const string UpdateChecking = "UPDATE_CHECKING";
    public const string UpdateDownloading = "UPDATE_DOWNLOADING";
    public const string UpdateAppDownload = "UPDATE_APP_DOWNLOAD";

    // Spieler-Tipps (Ladebildschirm).
    public const string TipPartyTitle = "TIP_PARTY_T";
    /// <summary>
    /// The tip keys end in a shortened suffix: _T for the title and _B for the body, not TITLE and
    /// BODY as in the field names. Translation entries must use the short form.
    /// </summary>
    public const string TipPartyBody = "TIP_PARTY_B";
    /// <summary>
    /// The ping tip follows the same _T/_B split as the party tip. The later TIP_LOOT_B to
    /// TIP_PVP_B keys have only a _B key here, with no _T counterpart in this class.
    /// </summary>
    public const string TipPingTitle = "TIP_PING_T";
    public const string TipPingBody = "TIP_PING_B";
    public const string TipSmithTitle = "TIP_SMITH_T";
    public const string TipSmithBody = "TIP_SMITH_B";
    /// <summary>
    /// The update keys continue here after the three tip pairs above, so all UPDATE_ keys are
    /// spread over two places in the class.
    /// </summary>
    public const string UpdateRetry = "UPDATE_RETRY";
    public const string UpdateNeedInternet = "UPDATE_NEED_INTERNET";
    public const string UpdateAppOld = "UPDATE_APP_OLD";
    /// <summary>
    /// Fourteen LOGIN_ keys follow, from title to name-taken. LOGIN_REMEMBER, LOGIN_REMEMBER_NAME
    /// and LOGIN_SESSION_EXPIRED are declared later in the character block.
    /// </summary>
    public const string LoginTitle = "LOGIN_TITLE";
    public const string LoginName = "LOGIN_NAME";
    public const string LoginPassword = "LOGIN_PASSWORD";
    public const string LoginRegister = "LOGIN_REGISTER";
    public const string LoginOffline = "LOGIN_OFFLINE";
    public const string LoginFailed = "LOGIN_FAILED";
    public const string LoginBanned = "LOGIN_BANNED";
    public const string LoginBusy = "LOGIN_BUSY";
    public const string LoginServerError = "LOGIN_SERVER_ERROR";
    public const string LoginNoConnection = "LOGIN_NO_CONNECTION";
    public const string LoginAs = "LOGIN_AS";
    public const string LoginLogout = "LOGIN_LOGOUT";
    public const string LoginWorking = "LOGIN_WORKING";
    public const string LoginNameTaken = "LOGIN_NAME_TAKEN";

    /// <summary>
    /// EFFECT_FORGE_NOT_GEAR, SOCKET_NOT_GEAR, ENCHANT_NOT_GEAR and LINK_NOT_GEAR are four
    /// different keys for similar checks. Each has to be translated on its own.
    /// </summary>
    public const string EffectToolDragKey = "EFFECT_TOOL_DRAG_KEY";
    public const string EffectForgeNotGear = "EFFECT_FORGE_NOT_GEAR";
    public const string EffectTipGemWeapon = "EFFECT_TIP_GEM_WEAPON";
    public const string EffectTipGemArmor = "EFFECT_TIP_GEM_ARMOR";
    public const string EffectTipGemOre = "EFFECT_TIP_GEM_ORE";
    /// <summary>
    /// SOCKET_WRONG sits with the EFFECT_TIP_GEM_ keys. The rest of the SOCKET_ family follows
    /// after EffectTipRefiner.
    /// </summary>
    public const string SocketWrong = "SOCKET_WRONG";

    /// <summary>
    /// The refine results (ok, not allowed, max) use REFINE_. That sets them apart from UPGRADE_
    /// and ENCHANT_, which are also separate families.
    /// </summary>
    public const string EffectTipRefiner = "EFFECT_TIP_REFINER";
    public const string SocketTitle = "SOCKET_TITLE";
    public const string SocketEmpty = "SOCKET_EMPTY";
    public const string SocketOk = "SOCKET_OK";
    public const string SocketNotGear = "SOCKET_NOT_GEAR";
    public const string SocketNoneFree = "SOCKET_NONE_FREE";
    public const string RefineOk = "REFINE_OK";
    public const string RefineNotAllowed = "REFINE_NOT_ALLOWED";
    public const string RefineMax = "REFINE_MAX";
    /// <summary>
    /// There are four chest results here under EFFECT_CHEST_. The later CHEST_OK, CHEST_PENDING,
    /// CHEST_TOO_MANY and CHEST_OFFLINE have no EFFECT_ prefix and are different entries.
    /// </summary>
    public const string EffectChestOpened = "EFFECT_CHEST_OPENED";
    public const string EffectChestNeedsKey = "EFFECT_CHEST_NEEDS_KEY";
    public const string EffectChestWrongTarget = "EFFECT_CHEST_WRONG_TARGET";
    public const string EffectChestEmpty = "EFFECT_CHEST_EMPTY";
    public const string EffectWarHornOk = "EFFECT_WAR_HORN_OK";
    public const string EffectWarHornNone = "EFFECT_WAR_HORN_NONE";
    public const string EffectFirstAidHow = "EFFECT_FIRST_AID_HOW";
    /// <summary>
    /// The four EFFECT_TELEPORT_ results are separate from the TELEPORTER_ keys near the end and
    /// from BESTIARY_TELEPORT.
    /// </summary>
    public const string EffectTeleportSaved = "EFFECT_TELEPORT_SAVED";
    public const string EffectTeleportNotHere = "EFFECT_TELEPORT_NOT_HERE";
    public const string EffectTeleportInvalid = "EFFECT_TELEPORT_INVALID";
    public const string EffectTeleportBusy = "EFFECT_TELEPORT_BUSY";
    /// <summary>
    /// The kingdom-change results and the name and kingdom prompts below all use EFFECT_. Their
    /// tooltip texts are the EFFECT_TIP_KINGDOM_CHANGE keys further down.
    /// </summary>
    public const string EffectKingdomSame = "EFFECT_KINGDOM_SAME";
    public const string EffectKingdomBlackMissing = "EFFECT_KINGDOM_BLACK_MISSING";
    public const string EffectNeedNoGuild = "EFFECT_NEED_NO_GUILD";
    public const string EffectNeedNoParty = "EFFECT_NEED_NO_PARTY";
    /// <summary>
    /// The rename results are ok, same and has-friends. EFFECT_NAME_INVALID is a separate key, and
    /// so are the NAME_ERR_ keys later for character, guild and rank names.
    /// </summary>
    public const string EffectRenameOk = "EFFECT_RENAME_OK";
    public const string EffectRenameSame = "EFFECT_RENAME_SAME";
    public const string EffectRenameHasFriends = "EFFECT_RENAME_HAS_FRIENDS";
    public const string EffectNameInvalid = "EFFECT_NAME_INVALID";
    public const string EffectNamePrompt = "EFFECT_NAME_PROMPT";
    public const string EffectKingdomPrompt = "EFFECT_KINGDOM_PROMPT";
    public const string EffectConfirm = "EFFECT_CONFIRM";
    /// <summary>
    /// This SKILL_LV_ key is declared far from the rest of its family, which starts at
    /// SkillLvAdvanced near the end. Location does not matter to the lookup.
    /// </summary>
    public const string SkillLvClassReset = "SKILL_LV_CLASS_RESET";

    /// <summary>
    /// The EFFECT_TIP_ keys hold tooltip texts. Each item effect that has a result key above has
    /// its tooltip here as a separate entry.
    /// </summary>
    public const string EffectTipForgeScroll = "EFFECT_TIP_FORGE_SCROLL";
    public const string EffectTipDragonScroll = "EFFECT_TIP_DRAGON_SCROLL";
    public const string EffectTipForgeStone = "EFFECT_TIP_FORGE_STONE";
    public const string EffectTipSkillResetAll = "EFFECT_TIP_SKILL_RESET_ALL";
    public const string EffectTipSkillResetOne = "EFFECT_TIP_SKILL_RESET_ONE";
    public const string EffectTipKingdomChange = "EFFECT_TIP_KINGDOM_CHANGE";
    public const string EffectTipKingdomChangeSpecial = "EFFECT_TIP_KINGDOM_CHANGE_SPECIAL";
    public const string EffectTipWarHorn = "EFFECT_TIP_WAR_HORN";
    public const string EffectTipChest = "EFFECT_TIP_CHEST";
    public const string EffectTipChestLocked = "EFFECT_TIP_CHEST_LOCKED";
    public const string EffectTipChestKey = "EFFECT_TIP_CHEST_KEY";
    public const string EffectTipLanguageRing = "EFFECT_TIP_LANGUAGE_RING";
    public const string EffectTipSkillChange = "EFFECT_TIP_SKILL_CHANGE";
    public const string EffectTipRename = "EFFECT_TIP_RENAME";
    public const string EffectTipFirstAid = "EFFECT_TIP_FIRST_AID";
    public const string EffectTipTeleportBlank = "EFFECT_TIP_TELEPORT_BLANK";
    public const string EffectTipTeleportMarked = "EFFECT_TIP_TELEPORT_MARKED";
    public const string EffectTipTeleportPlace = "EFFECT_TIP_TELEPORT_PLACE";
    public const string EffectTipToggle = "EFFECT_TIP_TOGGLE";
    /// <summary>
    /// EFFECT_TIP_REMAINING and EFFECT_TIP_TOGGLE are generic tooltip keys, not tied to one item in
    /// their text.
    /// </summary>
    public const string EffectTipRemaining = "EFFECT_TIP_REMAINING";
    public const string EffectTipBoostSpeed = "EFFECT_TIP_BOOST_SPEED";
    public const string EffectTipBoostPartyExp = "EFFECT_TIP_BOOST_PARTY_EXP";
    /// <summary>
    /// There are six ONLINE_ keys, from connecting to duplicate. They are separate from
    /// LOGIN_NO_CONNECTION and SERVER_OFFLINE.
    /// </summary>
    public const string OnlineConnecting = "ONLINE_CONNECTING";
    public const string OnlineFailed = "ONLINE_FAILED";
    public const string OnlineLost = "ONLINE_LOST";
    public const string OnlineNotYet = "ONLINE_NOT_YET";
    public const string OnlineOld = "ONLINE_OLD";
    public const string OnlineDuplicate = "ONLINE_DUPLICATE";
    public const string SlotBelt = "SLOT_BELT";
    public const string SlotArrows = "SLOT_ARROWS";
    /// <summary>
    /// The field says Inventory, but the text is INV_LOCKED. The neighbouring keys INVENTORY_FULL
    /// and INVENTORY_TITLE keep the long spelling, so a search for INVENTORY_ misses this one.
    /// </summary>
    public const string InventoryLocked = "INV_LOCKED";
    public const string ItemGold = "ITEM_GOLD";
    public const string ItemPicked = "ITEM_PICKED";
    /// <summary>
    /// There are five LOOT_ keys. LOOT_ROLL_SENDER, declared much later, is a sixth.
    /// </summary>
    public const string LootNotYours = "LOOT_NOT_YOURS";
    public const string LootDropNoTrade = "LOOT_DROP_NO_TRADE";
    public const string LootDropCharged = "LOOT_DROP_CHARGED";
    public const string LootForOwner = "LOOT_FOR_OWNER";
    public const string LootOwnerFull = "LOOT_OWNER_FULL";
    public const string InventoryFull = "INVENTORY_FULL";
    public const string ItemNeedLevel = "ITEM_NEED_LEVEL";
    /// <summary>
    /// SKILL_NO_MANA, SKILL_DURATION and SKILL_COOLDOWN are generic skill texts. They differ from
    /// GUILD_SKILL_ERR_NO_MANA and GUILD_SKILL_ERR_COOLDOWN.
    /// </summary>
    public const string SkillNoMana = "SKILL_NO_MANA";
    public const string SkillDuration = "SKILL_DURATION";
    public const string SkillCooldown = "SKILL_COOLDOWN";
    public const string StatSpeed = "STAT_SPEED";

    // --- Skills (data/skill_trees.json name_key) ---------------------
    public const string SkillWhirl = "SKILL_WHIRL";
    /// <summary>
    /// There are fifteen skill name keys, from SKILL_WHIRL to SKILL_LIFE_DRAIN. SkillMentalPower
    /// near the end stores SKILL_WARRIOR_MENTAL_POWER, a longer prefix than these.
    /// </summary>
    public const string SkillWarcry = "SKILL_WARCRY";
    public const string SkillQuake = "SKILL_QUAKE";
    public const string SkillBlades = "SKILL_BLADES";
    public const string SkillShadowstep = "SKILL_SHADOWSTEP";
    public const string SkillPoison = "SKILL_POISON";
    public const string SkillAmbush = "SKILL_AMBUSH";
    public const string SkillFear = "SKILL_FEAR";
    public const string SkillEnchant = "SKILL_ENCHANT";
    public const string SkillFireball = "SKILL_FIREBALL";
    public const string SkillFrostnova = "SKILL_FROSTNOVA";
    public const string SkillArcaneShield = "SKILL_ARCANE_SHIELD";
    public const string SkillSoulArrow = "SKILL_SOUL_ARROW";
    public const string SkillBoneWave = "SKILL_BONE_WAVE";
    public const string SkillLifeDrain = "SKILL_LIFE_DRAIN";
    /// <summary>
    /// The merchant and blacksmith NPC keys pair with DIALOG_GREET_MERCHANT and DIALOG_GREET_SMITH
    /// below. The greeting uses SMITH, not BLACKSMITH.
    /// </summary>
    public const string NpcMerchant = "NPC_MERCHANT";
    public const string NpcBlacksmith = "NPC_BLACKSMITH";
    public const string ShopSellHint = "SHOP_SELL_HINT";
    public const string ShopBuy = "SHOP_BUY";
    public const string ShopSold = "SHOP_SOLD";
    public const string ShopNoGold = "SHOP_NO_GOLD";
    /// <summary>
    /// There are six UPGRADE_ keys here. UPGRADE_NO_MATERIAL, UPGRADE_DROP_HINT, UPGRADE_PREVIEW
    /// and UPGRADE_USABLE are declared later.
    /// </summary>
    public const string UpgradeButton = "UPGRADE_BUTTON";
    public const string UpgradeChance = "UPGRADE_CHANCE";
    public const string UpgradeCost = "UPGRADE_COST";
    public const string UpgradeMax = "UPGRADE_MAX";
    public const string UpgradeSuccess = "UPGRADE_SUCCESS";
    public const string UpgradeFailed = "UPGRADE_FAILED";
    public const string MenuContinue = "MENU_CONTINUE";

    // --- NPC & Dialog ------------------------------------------------
    public const string NpcElder = "NPC_ELDER";
    /// <summary>
    /// Each NPC greeting is its own DIALOG_GREET_ key. Nothing derives it from the NPC_ key, so an
    /// added NPC needs both entries.
    /// </summary>
    public const string DialogGreetElder = "DIALOG_GREET_ELDER";
    public const string DialogGreetMerchant = "DIALOG_GREET_MERCHANT";
    /// <summary>
    /// The text is DIALOG_GREET_SMITH, while the NPC name key is NPC_BLACKSMITH. The two spellings
    /// do not match.
    /// </summary>
    public const string DialogGreetSmith = "DIALOG_GREET_SMITH";
    public const string DialogTrade = "DIALOG_TRADE";
    public const string DialogClose = "DIALOG_CLOSE";
    public const string DialogAccept = "DIALOG_ACCEPT";
    public const string DialogTurnIn = "DIALOG_TURN_IN";
    public const string DialogNotDone = "DIALOG_NOT_DONE";
    /// <summary>
    /// The QUEST_REWARD, QUEST_ACCEPTED and QUEST_COMPLETED keys are shared by every quest. Each
    /// quest's own texts are in the block below.
    /// </summary>
    public const string QuestReward = "QUEST_REWARD";
    public const string QuestAccepted = "QUEST_ACCEPTED";
    public const string QuestCompleted = "QUEST_COMPLETED";

    /// <summary>
    /// There are six quests with three keys each: title, offer and done, for 18 keys in total. A
    /// quest missing any one of them has no text for that step.
    /// </summary>
    public const string QuestDogsTitle = "QUEST_DOGS_TITLE";
    public const string QuestDogsOffer = "QUEST_DOGS_OFFER";
    public const string QuestDogsDone = "QUEST_DOGS_DONE";
    public const string QuestFangsTitle = "QUEST_FANGS_TITLE";
    public const string QuestFangsOffer = "QUEST_FANGS_OFFER";
    public const string QuestFangsDone = "QUEST_FANGS_DONE";
    public const string QuestMessageTitle = "QUEST_MESSAGE_TITLE";
    public const string QuestMessageOffer = "QUEST_MESSAGE_OFFER";
    public const string QuestMessageDone = "QUEST_MESSAGE_DONE";
    public const string QuestRiverTitle = "QUEST_RIVER_TITLE";
    public const string QuestRiverOffer = "QUEST_RIVER_OFFER";
    public const string QuestRiverDone = "QUEST_RIVER_DONE";
    public const string QuestDaemonsTitle = "QUEST_DAEMONS_TITLE";
    public const string QuestDaemonsOffer = "QUEST_DAEMONS_OFFER";
    public const string QuestDaemonsDone = "QUEST_DAEMONS_DONE";
    public const string QuestWolvesTitle = "QUEST_WOLVES_TITLE";
    public const string QuestWolvesOffer = "QUEST_WOLVES_OFFER";
    public const string QuestWolvesDone = "QUEST_WOLVES_DONE";
    /// <summary>
    /// MONSTER_WOLF, MONSTER_BOAR and MONSTER_GOLEM are base names. Their _HUNGRY, _ALPHA and
    /// colour variants below are separate keys.
    /// </summary>
    public const string MonsterWolf = "MONSTER_WOLF";
    public const string MonsterBoar = "MONSTER_BOAR";
    public const string MonsterGolem = "MONSTER_GOLEM";

    /// <summary>
    /// The HUNGRY variants are listed one by one. For example, MONSTER_WOLF_BLUE_ALPHA and
    /// MONSTER_WOLF_BLUE_ALPHA_HUNGRY are two entries, and nothing in this class adds the suffix at
    /// run time.
    /// </summary>
    public const string MonsterDogHungry = "MONSTER_DOG_HUNGRY";
    public const string MonsterWolfHungry = "MONSTER_WOLF_HUNGRY";
    public const string MonsterWolfAlpha = "MONSTER_WOLF_ALPHA";
    public const string MonsterWolfAlphaHungry = "MONSTER_WOLF_ALPHA_HUNGRY";
    public const string MonsterWolfBlue = "MONSTER_WOLF_BLUE";
    public const string MonsterWolfBlueHungry = "MONSTER_WOLF_BLUE_HUNGRY";
    public const string MonsterWolfBlueAlpha = "MONSTER_WOLF_BLUE_ALPHA";
    public const string MonsterWolfBlueAlphaHungry = "MONSTER_WOLF_BLUE_ALPHA_HUNGRY";
    public const string MonsterBoarHungry = "MONSTER_BOAR_HUNGRY";

    // --- Spielerliste & Kontextmenü ----------------------------------
    public const string PlayerMenuParty = "PLAYER_MENU_PARTY";
    /// <summary>
    /// The player menu entries continue from PLAYER_MENU_FRIEND above. The block/unblock menu keys
    /// are separate from the PLAYER_BLOCKED and PLAYER_UNBLOCKED results.
    /// </summary>
    public const string PlayerMenuGuild = "PLAYER_MENU_GUILD";
    public const string PlayerMenuWhisper = "PLAYER_MENU_WHISPER";
    public const string PlayerMenuTrade = "PLAYER_MENU_TRADE";
    public const string PlayerMenuBlock = "PLAYER_MENU_BLOCK";
    public const string PlayerMenuUnblock = "PLAYER_MENU_UNBLOCK";
    /// <summary>
    /// There are four PARTY_INVITE_ keys here. PARTY_BUSY and PARTY_DECLINED come later, and the
    /// PARTY_ state keys come later still.
    /// </summary>
    public const string PartyInviteTitle = "PARTY_INVITE_TITLE";
    public const string PartyInviteText = "PARTY_INVITE_TEXT";
    public const string PartyInviteSent = "PARTY_INVITE_SENT";
    public const string PartyInviteExpired = "PARTY_INVITE_EXPIRED";
    public const string PlayerBlocked = "PLAYER_BLOCKED";
    public const string PlayerUnblocked = "PLAYER_UNBLOCKED";
    public const string PlayerTradeSoon = "PLAYER_TRADE_SOON";
    /// <summary>
    /// BUTTON_CANCEL is separate from COMMON_BACK, WAR_CANCEL and SESSION_CANCEL_BUTTON. These
    /// cancel-like labels do not share a translation.
    /// </summary>
    public const string ButtonCancel = "BUTTON_CANCEL";
    public const string ShopTooFar = "SHOP_TOO_FAR";

    // --- Charakterwahl -----------------------------------------------
    public const string CharTitle = "CHAR_TITLE";
    /// <summary>
    /// Character select keys use CHAR_. CHAR_DELETE_CONFIRM is separate from the CHAR_DELETE_CODE_
    /// keys above.
    /// </summary>
    public const string CharCreate = "CHAR_CREATE";
    public const string CharDelete = "CHAR_DELETE";
    public const string CharDeleteConfirm = "CHAR_DELETE_CONFIRM";
    public const string CharSign = "CHAR_SIGN";
    public const string CharKingdom = "CHAR_KINGDOM";
    public const string CharOfflineOne = "CHAR_OFFLINE_ONE";
    public const string CharSlotsFull = "CHAR_SLOTS_FULL";
    public const string CharNone = "CHAR_NONE";
    /// <summary>
    /// These three LOGIN_ keys extend the login group declared earlier. Their position under the
    /// character heading does not change the lookup.
    /// </summary>
    public const string LoginRemember = "LOGIN_REMEMBER";
    public const string LoginRememberName = "LOGIN_REMEMBER_NAME";
    public const string LoginSessionExpired = "LOGIN_SESSION_EXPIRED";
    /// <summary>
    /// There are ten SERVER_ and CHANNEL_ keys for the server and channel choice. CHANNEL_FULL
    /// differs from SESSION_CHANNEL_FULL near the end.
    /// </summary>
    public const string ServerTitle = "SERVER_TITLE";
    public const string ChannelTitle = "CHANNEL_TITLE";
    public const string ServerPlayers = "SERVER_PLAYERS";
    public const string ServerEnter = "SERVER_ENTER";
    public const string ServerRefresh = "SERVER_REFRESH";
    public const string ServerLoad = "SERVER_LOAD";
    public const string ServerHint = "SERVER_HINT";
    public const string ServerUnreachable = "SERVER_UNREACHABLE";
    public const string ChannelFull = "CHANNEL_FULL";
    /// <summary>
    /// These two upgrade keys belong with the UPGRADE_ group declared earlier.
    /// </summary>
    public const string UpgradeNoMaterial = "UPGRADE_NO_MATERIAL";
    public const string UpgradeDropHint = "UPGRADE_DROP_HINT";
    public const string PartyBusy = "PARTY_BUSY";
    public const string PartyDeclined = "PARTY_DECLINED";
    /// <summary>
    /// PING_SET and PING_GROUP are the only PING_ keys. The tip texts about pinging use TIP_PING_T
    /// and TIP_PING_B.
    /// </summary>
    public const string PingSet = "PING_SET";
    public const string PingGroup = "PING_GROUP";
    /// <summary>
    /// MONSTER_ELITE and MONSTER_BOSS are separate from BESTIARY_BOSS.
    /// </summary>
    public const string MonsterElite = "MONSTER_ELITE";
    public const string MonsterBoss = "MONSTER_BOSS";
    public const string ItemHelmetIron = "ITEM_HELMET_IRON";

    /// <summary>
    /// There are around fifty weapon and armour keys in this block. Each is a fixed text. None is
    /// built from a material or level, so every new item needs a constant or its own key in the
    /// data.
    /// </summary>
    public const string ItemVestCloth = "ITEM_VEST_CLOTH";
    public const string ItemVestShadow = "ITEM_VEST_SHADOW";
    public const string ItemMaskCloth = "ITEM_MASK_CLOTH";
    public const string ItemMaskShadow = "ITEM_MASK_SHADOW";
    public const string ItemStaffWood = "ITEM_STAFF_WOOD";
    public const string ItemStaffNature = "ITEM_STAFF_NATURE";
    public const string ItemStaffLotus = "ITEM_STAFF_LOTUS";
    public const string ItemStaffIce = "ITEM_STAFF_ICE";
    public const string ItemSwordPlain = "ITEM_SWORD_PLAIN";
    public const string ItemSwordLong = "ITEM_SWORD_LONG";
    public const string ItemSwordBamboo = "ITEM_SWORD_BAMBOO";
    public const string ItemSwordCurved = "ITEM_SWORD_CURVED";
    public const string ItemSwordMoon = "ITEM_SWORD_MOON";
    public const string ItemSwordGold = "ITEM_SWORD_GOLD";
    public const string ItemSwordCrystal = "ITEM_SWORD_CRYSTAL";
    public const string ItemSwordRuned = "ITEM_SWORD_RUNED";
    public const string ItemSwordOrnate = "ITEM_SWORD_ORNATE";
    public const string ItemSwordPaladin = "ITEM_SWORD_PALADIN";
    public const string ItemSwordDemonblade = "ITEM_SWORD_DEMONBLADE";
    public const string ItemSpearPlain = "ITEM_SPEAR_PLAIN";
    public const string ItemGlaivePlain = "ITEM_GLAIVE_PLAIN";
    public const string ItemAxeBattle = "ITEM_AXE_BATTLE";
    public const string ItemSpearBroad = "ITEM_SPEAR_BROAD";
    public const string ItemBladeJagged = "ITEM_BLADE_JAGGED";
    public const string ItemSpearSpider = "ITEM_SPEAR_SPIDER";
    public const string ItemBladeFire = "ITEM_BLADE_FIRE";
    public const string ItemBladeCrystal = "ITEM_BLADE_CRYSTAL";
    public const string ItemScytheRed = "ITEM_SCYTHE_RED";
    public const string ItemAxeDemon = "ITEM_AXE_DEMON";
    public const string ItemScytheBlue = "ITEM_SCYTHE_BLUE";
    public const string ItemStaffLightning = "ITEM_STAFF_LIGHTNING";
    public const string ItemStaffSerpent = "ITEM_STAFF_SERPENT";
    public const string ItemStaffRuned = "ITEM_STAFF_RUNED";
    public const string ItemStaffMoon = "ITEM_STAFF_MOON";
    public const string ItemStaffShadow = "ITEM_STAFF_SHADOW";
    public const string ItemStaffDragon = "ITEM_STAFF_DRAGON";
    public const string ItemStaffCrystal = "ITEM_STAFF_CRYSTAL";
    public const string ItemRobeCloth = "ITEM_ROBE_CLOTH";
    public const string ItemRobeArcane = "ITEM_ROBE_ARCANE";
    public const string ItemHatPointed = "ITEM_HAT_POINTED";
    public const string ItemHatWizard = "ITEM_HAT_WIZARD";
    public const string ItemStaffBone = "ITEM_STAFF_BONE";
    public const string ItemStaffSoul = "ITEM_STAFF_SOUL";
    public const string ItemRobeDark = "ITEM_ROBE_DARK";
    public const string ItemRobeDeath = "ITEM_ROBE_DEATH";
    public const string ItemMaskBone = "ITEM_MASK_BONE";
    public const string ItemHoodSkull = "ITEM_HOOD_SKULL";
    /// <summary>
    /// ITEM_WRONG_CLASS has the ITEM_ prefix but is a message, not an item name. A prefix search
    /// over ITEM_ therefore includes it.
    /// </summary>
    public const string ItemWrongClass = "ITEM_WRONG_CLASS";
    public const string StatCrit = "STAT_CRIT";
    public const string CombatDodge = "COMBAT_DODGE";

    // --- Tod & Stadt (data/portals.json death_overlay) ---------------
    public const string DeathTitle = "DEATH_TITLE";
    /// <summary>
    /// There are six DEATH_ keys. The overlay texts DEATH_CITY and DEATH_CITY_ASK are two separate
    /// entries.
    /// </summary>
    public const string DeathNote = "DEATH_NOTE";
    public const string DeathCity = "DEATH_CITY";
    public const string DeathHere = "DEATH_HERE";
    public const string DeathExpLost = "DEATH_EXP_LOST";
    public const string DeathCityAsk = "DEATH_CITY_ASK";

    // --- Sicherheitszone (data/portals.json safezone.banner) ---------
    public const string SafeZoneLabel = "SAFE_ZONE";

    // --- Gruppe & Effekte (data/combat.json) -------------------------
    public const string PartyNotFound = "PARTY_NOT_FOUND";
    /// <summary>
    /// PARTY_NOT_FOUND to PARTY_HELP make eight PARTY_ state keys. They are separate from the
    /// PARTY_INVITE_ keys.
    /// </summary>
    public const string PartyNotIn = "PARTY_NOT_IN";
    public const string PartyLeft = "PARTY_LEFT";
    public const string PartyJoined = "PARTY_JOINED";
    public const string PartyKicked = "PARTY_KICKED";
    public const string PartyLeaderOnly = "PARTY_LEADER_ONLY";
    public const string PartyFull = "PARTY_FULL";
    public const string PartyHelp = "PARTY_HELP";
    /// <summary>
    /// STATUS_STUN here and STATUS_STUNNED further down are two different keys.
    /// </summary>
    public const string StatusStun = "STATUS_STUN";
    public const string StatusBurn = "STATUS_BURN";
    public const string CombatReflect = "COMBAT_REFLECT";
    public const string CombatExpBonus = "COMBAT_EXP_BONUS";

    // --- Portale & Ausrüstung ----------------------------------------
    public const string Portal = "PORTAL";
    /// <summary>
    /// PORTAL_CLOSED and PORTAL_SEALED, declared later, are separate texts, and so are PORTAL_TO
    /// and the plain PORTAL key before this line.
    /// </summary>
    public const string PortalClosed = "PORTAL_CLOSED";
    public const string PortalTempleIsle = "PORTAL_TEMPLE_ISLE";
    public const string PortalDesert = "PORTAL_DESERT";
    public const string PortalSummitAbyss = "PORTAL_SUMMIT_ABYSS";
    public const string EquipmentTitle = "EQUIPMENT_TITLE";
    public const string ShopHint = "SHOP_HINT";
    /// <summary>
    /// The admin command results (item given, monster spawned, not found, usage) use CMD_.
    /// ADMIN_ONLY sits just before them.
    /// </summary>
    public const string AdminOnly = "ADMIN_ONLY";
    public const string CmdItemGiven = "CMD_ITEM_GIVEN";
    public const string CmdMonsterSpawned = "CMD_MONSTER_SPAWNED";
    public const string CmdNotFound = "CMD_NOT_FOUND";
    public const string CmdUsage = "CMD_USAGE";
    /// <summary>
    /// There are six TIME_ and WEATHER_ results: day, night, clear, rain, storm and snow. Each is
    /// one entry.
    /// </summary>
    public const string TimeDaySet = "TIME_DAY_SET";
    public const string TimeNightSet = "TIME_NIGHT_SET";
    public const string WeatherClearSet = "WEATHER_CLEAR_SET";
    public const string WeatherRainSet = "WEATHER_RAIN_SET";
    public const string WeatherStormSet = "WEATHER_STORM_SET";
    public const string WeatherSnowSet = "WEATHER_SNOW_SET";
    public const string MenuSettings = "MENU_SETTINGS";
    /// <summary>
    /// The four SETTINGS_PRESET_ values are low, medium, high and custom, each separate from the
    /// SETTINGS_PRESET label.
    /// </summary>
    public const string SettingsPreset = "SETTINGS_PRESET";
    public const string SettingsPresetLow = "SETTINGS_PRESET_LOW";
    public const string SettingsPresetMedium = "SETTINGS_PRESET_MEDIUM";
    public const string SettingsPresetHigh = "SETTINGS_PRESET_HIGH";
    public const string SettingsPresetCustom = "SETTINGS_PRESET_CUSTOM";
    public const string SettingsResolution = "SETTINGS_RESOLUTION";
    public const string SettingsShadows = "SETTINGS_SHADOWS";
    public const string SettingsEffects = "SETTINGS_EFFECTS";
    public const string SettingsAntialiasing = "SETTINGS_ANTIALIASING";
    /// <summary>
    /// SETTINGS_OFF and SETTINGS_FPS_UNLIMITED are value labels, not setting names.
    /// </summary>
    public const string SettingsOff = "SETTINGS_OFF";
    public const string SettingsViewDistance = "SETTINGS_VIEW_DISTANCE";
    public const string SettingsClouds = "SETTINGS_CLOUDS";
    public const string SettingsItemNames = "SETTINGS_ITEM_NAMES";
    public const string SettingsFpsLimit = "SETTINGS_FPS_LIMIT";
    public const string SettingsFpsUnlimited = "SETTINGS_FPS_UNLIMITED";
    public const string SettingsVsync = "SETTINGS_VSYNC";
    public const string SettingsDisplay = "SETTINGS_DISPLAY";
    public const string SettingsDisplayFullscreen = "SETTINGS_DISPLAY_FULLSCREEN";
    public const string SettingsDisplayWindow = "SETTINGS_DISPLAY_WINDOW";
    public const string SettingsLanguage = "SETTINGS_LANGUAGE";
    public const string SettingsVolumeMaster = "SETTINGS_VOLUME_MASTER";
    public const string SettingsVolumeMusic = "SETTINGS_VOLUME_MUSIC";
    public const string SettingsVolumeEffects = "SETTINGS_VOLUME_EFFECTS";
    /// <summary>
    /// The EDIT_ keys fall into sub-groups by a one-letter infix: EDIT_F_ (field labels), EDIT_S_
    /// (status lines) and EDIT_C_ (three more keys). These letters appear in the text as well as
    /// the field names.
    /// </summary>
    public const string EditTitle = "EDIT_TITLE";
    public const string EditSave = "EDIT_SAVE";
    public const string EditSaveReload = "EDIT_SAVE_RELOAD";
    public const string EditUndo = "EDIT_UNDO";
    public const string EditRedo = "EDIT_REDO";
    public const string EditGrid = "EDIT_GRID";
    public const string EditAutoMonsters = "EDIT_AUTO_MONSTERS";
    public const string EditAutoMonstersTip = "EDIT_AUTO_MONSTERS_TIP";
    public const string EditSetSafezone = "EDIT_SET_SAFEZONE";
    public const string EditZoneRadiusTip = "EDIT_ZONE_RADIUS_TIP";
    public const string EditDone = "EDIT_DONE";
    public const string EditPalette = "EDIT_PALETTE";
    public const string EditSearch = "EDIT_SEARCH";
    public const string EditPaletteHint = "EDIT_PALETTE_HINT";
    public const string EditSelection = "EDIT_SELECTION";
    public const string EditModeMove = "EDIT_MODE_MOVE";
    public const string EditModeRotate = "EDIT_MODE_ROTATE";
    public const string EditModeScale = "EDIT_MODE_SCALE";
    /// <summary>
    /// There are twelve EDIT_F_ keys, from depth to wander. Each is one field label.
    /// </summary>
    public const string EditFDepth = "EDIT_F_DEPTH";
    public const string EditFElevation = "EDIT_F_ELEVATION";
    public const string EditFYaw = "EDIT_F_YAW";
    public const string EditFPitch = "EDIT_F_PITCH";
    public const string EditFRoll = "EDIT_F_ROLL";
    public const string EditFSize = "EDIT_F_SIZE";
    public const string EditFWidth = "EDIT_F_WIDTH";
    public const string EditFHeight = "EDIT_F_HEIGHT";
    public const string EditFLength = "EDIT_F_LENGTH";
    public const string EditFCount = "EDIT_F_COUNT";
    public const string EditFRadius = "EDIT_F_RADIUS";
    public const string EditFWander = "EDIT_F_WANDER";
    public const string EditSolid = "EDIT_SOLID";
    public const string EditDuplicate = "EDIT_DUPLICATE";
    public const string EditDelete = "EDIT_DELETE";
    /// <summary>
    /// The EDIT_S_ keys continue after the fishing group, from EDIT_S_DUPLICATED to EDIT_S_SCALE.
    /// Their split position has no effect on lookups.
    /// </summary>
    public const string EditSOpened = "EDIT_S_OPENED";
    public const string EditSZoneClick = "EDIT_S_ZONE_CLICK";
    public const string EditSZoneSet = "EDIT_S_ZONE_SET";
    public const string EditSPlacing = "EDIT_S_PLACING";
    public const string EditSSelectMode = "EDIT_S_SELECT_MODE";
    public const string EditSGridOn = "EDIT_S_GRID_ON";
    public const string EditSGridOff = "EDIT_S_GRID_OFF";
    public const string EditSPlaced = "EDIT_S_PLACED";
    public const string EditSDeleted = "EDIT_S_DELETED";
    /// <summary>
    /// EDIT_ERASER is the button label, and EDIT_S_ERASER is its status line. They are separate
    /// entries.
    /// </summary>
    public const string EditEraser = "EDIT_ERASER";
    public const string EditSEraser = "EDIT_S_ERASER";
    /// <summary>
    /// The angler NPC has its name and greeting here. The rest of the FISH_ keys are split between
    /// this block and the block after the status keys further down.
    /// </summary>
    public const string NpcAngler = "NPC_ANGLER";
    public const string DialogGreetAngler = "DIALOG_GREET_ANGLER";
    public const string FishTitle = "FISH_TITLE";
    /// <summary>
    /// The text joins words that the field name splits: FISH_NOWATER, FISH_TOOLATE and
    /// FISH_TOOEARLY have no underscore inside. Entries written as FISH_NO_WATER would not match.
    /// </summary>
    public const string FishNoWater = "FISH_NOWATER";
    public const string FishCast = "FISH_CAST";
    public const string FishWait = "FISH_WAIT";
    public const string FishBite = "FISH_BITE";
    public const string FishReel = "FISH_REEL";
    public const string FishCaught = "FISH_CAUGHT";
    public const string FishEscaped = "FISH_ESCAPED";
    public const string FishTooLate = "FISH_TOOLATE";
    public const string FishCancel = "FISH_CANCEL";
    public const string FishTooEarly = "FISH_TOOEARLY";
    /// <summary>
    /// These EDIT_S_ keys resume the status list interrupted by the fishing keys.
    /// </summary>
    public const string EditSDuplicated = "EDIT_S_DUPLICATED";
    public const string EditSNothingUndo = "EDIT_S_NOTHING_UNDO";
    public const string EditSNothingRedo = "EDIT_S_NOTHING_REDO";
    public const string EditSUndone = "EDIT_S_UNDONE";
    public const string EditSRedone = "EDIT_S_REDONE";
    public const string EditSSaved = "EDIT_S_SAVED";
    public const string EditSSaveFailed = "EDIT_S_SAVE_FAILED";
    public const string EditSUnsaved = "EDIT_S_UNSAVED";
    public const string EditSMove = "EDIT_S_MOVE";
    public const string EditSRotate = "EDIT_S_ROTATE";
    public const string EditSScale = "EDIT_S_SCALE";
    /// <summary>
    /// EDIT_C_PLACE, EDIT_C_DELETE and EDIT_C_CHANGE are the only keys with the C infix.
    /// </summary>
    public const string EditCPlace = "EDIT_C_PLACE";
    public const string EditCDelete = "EDIT_C_DELETE";
    public const string EditCChange = "EDIT_C_CHANGE";
    public const string EditLevel = "EDIT_LEVEL";
    /// <summary>
    /// SOUND_MUTE and SOUND_UNMUTE are separate keys, one for each state.
    /// </summary>
    public const string SoundMute = "SOUND_MUTE";
    public const string SoundUnmute = "SOUND_UNMUTE";

    // --- Klassenwahl (data/class_paths.json) -------------------------
    public const string ClassWarriorBodyName = "CLASS_WARRIOR_BODY_NAME";
    /// <summary>
    /// Each class has two paths, with a _NAME and a _DESC key for each: 4 × 2 × 2 = 16 keys from
    /// CLASS_WARRIOR_BODY_NAME to CLASS_NECRO_BATTLE_DESC.
    /// </summary>
    public const string ClassWarriorBodyDesc = "CLASS_WARRIOR_BODY_DESC";
    public const string ClassWarriorMindName = "CLASS_WARRIOR_MIND_NAME";
    public const string ClassWarriorMindDesc = "CLASS_WARRIOR_MIND_DESC";
    public const string ClassNinjaMeleeName = "CLASS_NINJA_MELEE_NAME";
    public const string ClassNinjaMeleeDesc = "CLASS_NINJA_MELEE_DESC";
    public const string ClassNinjaRangedName = "CLASS_NINJA_RANGED_NAME";
    public const string ClassNinjaRangedDesc = "CLASS_NINJA_RANGED_DESC";
    public const string ClassMageHealerName = "CLASS_MAGE_HEALER_NAME";
    public const string ClassMageHealerDesc = "CLASS_MAGE_HEALER_DESC";
    public const string ClassMageBattleName = "CLASS_MAGE_BATTLE_NAME";
    public const string ClassMageBattleDesc = "CLASS_MAGE_BATTLE_DESC";
    /// <summary>
    /// The necromancer paths use CLASS_NECRO_, while the base class keys above use
    /// CLASS_NECROMANCER_. A lookup built from one spelling will not find the other.
    /// </summary>
    public const string ClassNecroMagicName = "CLASS_NECRO_MAGIC_NAME";
    public const string ClassNecroMagicDesc = "CLASS_NECRO_MAGIC_DESC";
    public const string ClassNecroBattleName = "CLASS_NECRO_BATTLE_NAME";
    public const string ClassNecroBattleDesc = "CLASS_NECRO_BATTLE_DESC";
    /// <summary>
    /// These CLASS_ keys cover the choice dialog and its errors. They are separate from
    /// CLASS_SELECT_TITLE and CLASS_SELECT_HINT at character creation.
    /// </summary>
    public const string ClassChooseEntry = "CLASS_CHOOSE_ENTRY";
    public const string ClassChooseButton = "CLASS_CHOOSE_BUTTON";
    public const string ClassConfirmText = "CLASS_CONFIRM_TEXT";
    public const string ClassConfirmButton = "CLASS_CONFIRM_BUTTON";
    public const string ClassPickHint = "CLASS_PICK_HINT";
    public const string ClassGreetChoose = "CLASS_GREET_CHOOSE";
    public const string ClassGreetLow = "CLASS_GREET_LOW";
    public const string ClassErrLevel = "CLASS_ERR_LEVEL";
    public const string ClassErrAlready = "CLASS_ERR_ALREADY";
    public const string ClassErrOther = "CLASS_ERR_OTHER";
    public const string ClassChosenNotice = "CLASS_CHOSEN_NOTICE";
    public const string ClassLabel = "CLASS_LABEL";
    public const string ClassNeutral = "CLASS_NEUTRAL";

    // --- Tresor (data/storage.json) ----------------------------------
    public const string ItemStorageExpand = "ITEM_STORAGE_EXPAND";
    /// <summary>
    /// ITEM_STORAGE_EXPAND is an item name. The STORAGE_ keys after it are the vault texts.
    /// </summary>
    public const string StorageTitle = "STORAGE_TITLE";
    public const string StorageEntry = "STORAGE_ENTRY";
    public const string StorageCreateInfo = "STORAGE_CREATE_INFO";
    public const string StoragePinNew = "STORAGE_PIN_NEW";
    public const string StoragePinRepeat = "STORAGE_PIN_REPEAT";
    public const string StoragePinEnter = "STORAGE_PIN_ENTER";
    public const string StoragePinMismatch = "STORAGE_PIN_MISMATCH";
    public const string StorageClear = "STORAGE_CLEAR";
    public const string StorageOk = "STORAGE_OK";
    public const string StorageErrWrong = "STORAGE_ERR_WRONG";
    public const string StorageErrLocked = "STORAGE_ERR_LOCKED";
    /// <summary>
    /// Two texts join words: STORAGE_ERR_BADPIN and STORAGE_ERR_NOEXPAND, where the field says
    /// NoExpansion. The same holds for STORAGE_ERR_MAXPAGES. Searches must use the stored text.
    /// </summary>
    public const string StorageErrBadPin = "STORAGE_ERR_BADPIN";
    public const string StorageErrFull = "STORAGE_ERR_FULL";
    public const string StorageErrNoExpansion = "STORAGE_ERR_NOEXPAND";
    public const string StorageErrMaxPages = "STORAGE_ERR_MAXPAGES";
    public const string StorageErrOther = "STORAGE_ERR_OTHER";
    public const string StorageExpandButton = "STORAGE_EXPAND_BUTTON";
    public const string StorageExpandTip = "STORAGE_EXPAND_TIP";
    public const string StoragePageLocked = "STORAGE_PAGE_LOCKED";
    public const string StorageHint = "STORAGE_HINT";

    // --- Direktnachrichten (data/dm.json) ----------------------------
    public const string DmOnline = "DM_ONLINE";
    /// <summary>
    /// There are five DM_ keys. DM_OFFLINE and DM_OFFLINE_NOTE are two separate entries.
    /// </summary>
    public const string DmOffline = "DM_OFFLINE";
    public const string DmOfflineNote = "DM_OFFLINE_NOTE";
    public const string DmSend = "DM_SEND";
    public const string DmHint = "DM_HINT";

    // --- Doctor (Arzt · Geister-Boost) -------------------------------
    public const string NpcDoctor = "NPC_DOCTOR";
    /// <summary>
    /// The DOCTOR_ constants here are fixed keys. DoctorKind and DoctorError at the end build
    /// further DOCTOR_KIND_ and DOCTOR_ERR_ keys that do not appear as constants.
    /// </summary>
    public const string DialogGreetDoctor = "DIALOG_GREET_DOCTOR";
    public const string ItemDoctorRecipe = "ITEM_DOCTOR_RECIPE";
    public const string DoctorRecipeDesc = "DOCTOR_RECIPE_DESC";
    public const string DoctorEntry = "DOCTOR_ENTRY";
    public const string DoctorTask = "DOCTOR_TASK";
    public const string DoctorProgress = "DOCTOR_PROGRESS";
    public const string DoctorReward = "DOCTOR_REWARD";
    public const string DoctorGive = "DOCTOR_GIVE";
    public const string DoctorReset = "DOCTOR_RESET";
    public const string DoctorWait = "DOCTOR_WAIT";
    public const string DoctorReady = "DOCTOR_READY";
    public const string DoctorDone = "DOCTOR_DONE";
    public const string DoctorGiven = "DOCTOR_GIVEN";
    public const string DoctorFailed = "DOCTOR_FAILED";
    public const string DoctorResetOk = "DOCTOR_RESET_OK";
    public const string DoctorBuffGranted = "DOCTOR_BUFF_GRANTED";
    public const string DoctorBuffName = "DOCTOR_BUFF_NAME";
    /// <summary>
    /// DROP_CONFIRM is a generic key declared inside the doctor block.
    /// </summary>
    public const string DropConfirm = "DROP_CONFIRM";
    /// <summary>
    /// The material keys keep German words in their text. They must be spelled exactly as here,
    /// with AE, OE, UE and SS in place of umlauts and sharp s.
    /// </summary>
    public const string ItemMatAlteSchrift = "ITEM_MAT_ALTE_SCHRIFT";
    public const string ItemMatBossSchluessel = "ITEM_MAT_BOSS_SCHLUESSEL";
    public const string ItemMatBossSeele = "ITEM_MAT_BOSS_SEELE";

    public const string ItemMatBossTruhe = "ITEM_MAT_BOSS_TRUHE";
    public const string ItemMatDaemonenKralle = "ITEM_MAT_DAEMONEN_KRALLE";
    public const string ItemMatDunklerKern = "ITEM_MAT_DUNKLER_KERN";
    public const string ItemMatDunkleKralle = "ITEM_MAT_DUNKLE_KRALLE";
    public const string ItemMatFeuerEssenz = "ITEM_MAT_FEUER_ESSENZ";

    /// <summary>
    /// This key ends in _BOSS, and ItemMatGeisterAugeVw (ITEM_MAT_GEISTER_AUGE_VW) comes later. The
    /// suffix is the only difference between the two.
    /// </summary>
    public const string ItemMatGeisterAugeBoss = "ITEM_MAT_GEISTER_AUGE_BOSS";
    public const string ItemMatHeroldZepter = "ITEM_MAT_HEROLD_ZEPTER";

    public const string ItemMatHerzDesBerges = "ITEM_MAT_HERZ_DES_BERGES";
    public const string ItemMatKoenigskrone = "ITEM_MAT_KOENIGSKRONE";
    public const string ItemMatMagischesHorn = "ITEM_MAT_MAGISCHES_HORN";
    public const string ItemMatRoterKristall = "ITEM_MAT_ROTER_KRISTALL";
    public const string ItemMatSeelenschmuck = "ITEM_MAT_SEELENSCHMUCK";

    public const string ItemMatUraltesSiegel = "ITEM_MAT_URALTES_SIEGEL";
    public const string ItemMatAlchemistischesEis = "ITEM_MAT_ALCHEMISTISCHES_EIS";
    public const string ItemMatAlteSkizze = "ITEM_MAT_ALTE_SKIZZE";
    public const string ItemMatEisbaerenKralle = "ITEM_MAT_EISBAEREN_KRALLE";
    public const string ItemMatEisblockZepter = "ITEM_MAT_EISBLOCK_ZEPTER";

    public const string ItemMatEiszapfenDolch = "ITEM_MAT_EISZAPFEN_DOLCH";
    public const string ItemMatEisSchuppe = "ITEM_MAT_EIS_SCHUPPE";
    public const string ItemMatFrostkristallAmulett = "ITEM_MAT_FROSTKRISTALL_AMULETT";
    public const string ItemMatFrostGoblinSchaedel = "ITEM_MAT_FROST_GOBLIN_SCHAEDEL";
    public const string ItemMatGefroreneSeelenlaterne = "ITEM_MAT_GEFRORENE_SEELENLATERNE";

    public const string ItemMatGefroreneTraene = "ITEM_MAT_GEFRORENE_TRAENE";
    public const string ItemMatGletscherOrchidee = "ITEM_MAT_GLETSCHER_ORCHIDEE";
    public const string ItemMatMammutStosszahn = "ITEM_MAT_MAMMUT_STOSSZAHN";
    public const string ItemMatPolarlichterFeder = "ITEM_MAT_POLARLICHTER_FEDER";
    public const string ItemMatSchneesturmRune = "ITEM_MAT_SCHNEESTURM_RUNE";

    public const string ItemMatWinterwolfFell = "ITEM_MAT_WINTERWOLF_FELL";
    public const string ItemMatYetiAuge = "ITEM_MAT_YETI_AUGE";
    public const string ItemMatAschebeutel = "ITEM_MAT_ASCHEBEUTEL";
    public const string ItemMatAschestaub = "ITEM_MAT_ASCHESTAUB";
    public const string ItemMatBasaltbrocken = "ITEM_MAT_BASALTBROCKEN";

    public const string ItemMatBimsstein = "ITEM_MAT_BIMSSTEIN";
    public const string ItemMatFeuersalamanderHaut = "ITEM_MAT_FEUERSALAMANDER_HAUT";
    public const string ItemMatFeuerschneckenGehaeuse = "ITEM_MAT_FEUERSCHNECKEN_GEHAEUSE";
    public const string ItemMatFeuerstein = "ITEM_MAT_FEUERSTEIN";
    public const string ItemMatGluehendeKohle = "ITEM_MAT_GLUEHENDE_KOHLE";

    public const string ItemMatHitzebestaendigesHarz = "ITEM_MAT_HITZEBESTAENDIGES_HARZ";
    public const string ItemMatLavalaeuferSchuppe = "ITEM_MAT_LAVALAEUFER_SCHUPPE";
    public const string ItemMatLavamulch = "ITEM_MAT_LAVAMULCH";
    public const string ItemMatObsidiansplitter = "ITEM_MAT_OBSIDIANSPLITTER";
    public const string ItemMatSchwefelbrocken = "ITEM_MAT_SCHWEFELBROCKEN";

    public const string ItemMatVerkohlterKnochen = "ITEM_MAT_VERKOHLTER_KNOCHEN";
    public const string ItemMatVerkohltesHolz = "ITEM_MAT_VERKOHLTES_HOLZ";
    public const string ItemMatVulkanglas = "ITEM_MAT_VULKANGLAS";
    public const string ItemFnBodenwirbel = "ITEM_FN_BODENWIRBEL";
    public const string ItemFnBoellerKette = "ITEM_FN_BOELLER_KETTE";

    public const string ItemFnFeuerfontaene = "ITEM_FN_FEUERFONTAENE";
    public const string ItemFnFeuerwerkBatterie = "ITEM_FN_FEUERWERK_BATTERIE";
    public const string ItemFnFeuerwerkKugel = "ITEM_FN_FEUERWERK_KUGEL";
    public const string ItemFnGoldeneRakete = "ITEM_FN_GOLDENE_RAKETE";
    public const string ItemFnRauchbombe = "ITEM_FN_RAUCHBOMBE";

    public const string ItemFnRoteRakete = "ITEM_FN_ROTE_RAKETE";
    public const string ItemMatAlteMuenze = "ITEM_MAT_ALTE_MUENZE";
    public const string ItemMatBeschaedigterSchmuck = "ITEM_MAT_BESCHAEDIGTER_SCHMUCK";
    /// <summary>
    /// The _GR suffix separates this key from ItemQuestEisigerKnochenQ
    /// (ITEM_QUEST_EISIGER_KNOCHEN_Q). One is under ITEM_MAT_ and the other under ITEM_QUEST_, so
    /// they are not the same entry.
    /// </summary>
    public const string ItemMatEisigerKnochenGr = "ITEM_MAT_EISIGER_KNOCHEN_GR";
    public const string ItemMatEisigeTraene = "ITEM_MAT_EISIGE_TRAENE";

    public const string ItemMatFrostkraut = "ITEM_MAT_FROSTKRAUT";
    public const string ItemMatGefrorenesLeder = "ITEM_MAT_GEFRORENES_LEDER";
    public const string ItemMatGrottenstein = "ITEM_MAT_GROTTENSTEIN";
    public const string ItemMatGrotteSchuppe = "ITEM_MAT_GROTTE_SCHUPPE";
    /// <summary>
    /// There are eight ITEM_WEDDING_ keys, running to ITEM_WEDDING_LIEBESBRIEF.
    /// </summary>
    public const string ItemWeddingBrautkleid = "ITEM_WEDDING_BRAUTKLEID";

    public const string ItemWeddingBrautschmuck = "ITEM_WEDDING_BRAUTSCHMUCK";
    public const string ItemWeddingBrautstrauss = "ITEM_WEDDING_BRAUTSTRAUSS";
    public const string ItemWeddingHochzeitsanzug = "ITEM_WEDDING_HOCHZEITSANZUG";
    public const string ItemWeddingHochzeitseinladung = "ITEM_WEDDING_HOCHZEITSEINLADUNG";
    public const string ItemWeddingHochzeitsring = "ITEM_WEDDING_HOCHZEITSRING";

    public const string ItemWeddingHochzeitstorte = "ITEM_WEDDING_HOCHZEITSTORTE";
    public const string ItemWeddingLiebesbrief = "ITEM_WEDDING_LIEBESBRIEF";
    /// <summary>
    /// The _M2 suffix separates this key from ItemMatAbgenutztesSeilOt later. The same pair pattern
    /// holds for ALTER_KNOCHEN and ORK_ZAHN, so each pair needs two translation entries.
    /// </summary>
    public const string ItemMatAbgenutztesSeilM2 = "ITEM_MAT_ABGENUTZTES_SEIL_M2";
    public const string ItemMatAlterKnochenM2 = "ITEM_MAT_ALTER_KNOCHEN_M2";
    public const string ItemMatGetragenerHaardutt = "ITEM_MAT_GETRAGENER_HAARDUTT";

    public const string ItemMatOrkZahnM2 = "ITEM_MAT_ORK_ZAHN_M2";
    public const string ItemMatRostigerDegen = "ITEM_MAT_ROSTIGER_DEGEN";
    public const string ItemMatRoteHaarschleife = "ITEM_MAT_ROTE_HAARSCHLEIFE";
    public const string ItemMatSchmuckstueck = "ITEM_MAT_SCHMUCKSTUECK";
    public const string ItemMatSchmuckNadel = "ITEM_MAT_SCHMUCK_NADEL";

    public const string ItemMatSchwarzeHaarschleife = "ITEM_MAT_SCHWARZE_HAARSCHLEIFE";
    public const string ItemMatStueckEdelstein = "ITEM_MAT_STUECK_EDELSTEIN";
    public const string ItemMatStueckKaputteRuestung = "ITEM_MAT_STUECK_KAPUTTE_RUESTUNG";
    public const string ItemMatStueckStoff = "ITEM_MAT_STUECK_STOFF";
    public const string ItemMatTigerfell = "ITEM_MAT_TIGERFELL";

    public const string ItemMatTigerklaue = "ITEM_MAT_TIGERKLAUE";
    public const string ItemMatWildtierZahn = "ITEM_MAT_WILDTIER_ZAHN";
    public const string ItemMatZerbrochenesPorzellan = "ITEM_MAT_ZERBROCHENES_PORZELLAN";
    public const string ItemMatBernsteinSkarabaeus = "ITEM_MAT_BERNSTEIN_SKARABAEUS";
    public const string ItemMatDruidenFokus = "ITEM_MAT_DRUIDEN_FOKUS";

    public const string ItemMatDruidenSchaedelmaske = "ITEM_MAT_DRUIDEN_SCHAEDELMASKE";
    public const string ItemMatFeenstaubBeutel = "ITEM_MAT_FEENSTAUB_BEUTEL";
    public const string ItemMatFeenAmulett = "ITEM_MAT_FEEN_AMULETT";
    public const string ItemMatGeisterhirschGeweih = "ITEM_MAT_GEISTERHIRSCH_GEWEIH";
    public const string ItemMatKristallisierterTaugeist = "ITEM_MAT_KRISTALLISIERTER_TAUGEIST";

    public const string ItemMatLeuchtpilzCluster = "ITEM_MAT_LEUCHTPILZ_CLUSTER";
    public const string ItemMatMondblumenSamen = "ITEM_MAT_MONDBLUMEN_SAMEN";
    public const string ItemMatMondfluesternEssenz = "ITEM_MAT_MONDFLUESTERN_ESSENZ";
    public const string ItemMatObsidianSpiegel = "ITEM_MAT_OBSIDIAN_SPIEGEL";
    public const string ItemMatSchattenwolfFellfetzen = "ITEM_MAT_SCHATTENWOLF_FELLFETZEN";

    public const string ItemMatSchattenRinde = "ITEM_MAT_SCHATTEN_RINDE";
    public const string ItemMatUralterTreantAst = "ITEM_MAT_URALTER_TREANT_AST";
    public const string ItemMatVersteinertesBaumherz = "ITEM_MAT_VERSTEINERTES_BAUMHERZ";
    public const string ItemMatVerzauberteEichel = "ITEM_MAT_VERZAUBERTE_EICHEL";
    /// <summary>
    /// This is the _OT twin of ItemMatAbgenutztesSeilM2. Only the suffix differs, so the lookup
    /// treats them as unrelated keys.
    /// </summary>
    public const string ItemMatAbgenutztesSeilOt = "ITEM_MAT_ABGENUTZTES_SEIL_OT";

    public const string ItemMatAlterKnochenOt = "ITEM_MAT_ALTER_KNOCHEN_OT";
    public const string ItemMatBaumharzKlumpen = "ITEM_MAT_BAUMHARZ_KLUMPEN";
    public const string ItemMatEisenschrott = "ITEM_MAT_EISENSCHROTT";
    public const string ItemMatErbeutetesGetreide = "ITEM_MAT_ERBEUTETES_GETREIDE";
    public const string ItemMatGetrocknetesFleisch = "ITEM_MAT_GETROCKNETES_FLEISCH";

    public const string ItemMatGroberTontopf = "ITEM_MAT_GROBER_TONTOPF";
    public const string ItemMatGrobesLeder = "ITEM_MAT_GROBES_LEDER";
    public const string ItemMatHaeuptlingsErlass = "ITEM_MAT_HAEUPTLINGS_ERLASS";
    public const string ItemMatKnochenasche = "ITEM_MAT_KNOCHENASCHE";
    public const string ItemMatKnochenAmulett = "ITEM_MAT_KNOCHEN_AMULETT";

    public const string ItemMatKraeuterbuendel = "ITEM_MAT_KRAEUTERBUENDEL";
    public const string ItemMatOrkAxt = "ITEM_MAT_ORK_AXT";
    public const string ItemMatOrkHaar = "ITEM_MAT_ORK_HAAR";
    public const string ItemMatOrkKriegshorn = "ITEM_MAT_ORK_KRIEGSHORN";
    public const string ItemMatOrkSchild = "ITEM_MAT_ORK_SCHILD";

    public const string ItemMatOrkTalisman = "ITEM_MAT_ORK_TALISMAN";
    public const string ItemMatOrkZahnOt = "ITEM_MAT_ORK_ZAHN_OT";
    public const string ItemMatRiesenzahn = "ITEM_MAT_RIESENZAHN";
    public const string ItemMatRuestungsplatte = "ITEM_MAT_RUESTUNGSPLATTE";
    public const string ItemMatSchlammKlumpen = "ITEM_MAT_SCHLAMM_KLUMPEN";

    public const string ItemMatWildschweinBorsten = "ITEM_MAT_WILDSCHWEIN_BORSTEN";
    public const string ItemMatWildtierKlaue = "ITEM_MAT_WILDTIER_KLAUE";
    public const string ItemMatZerbrochenerSpeer = "ITEM_MAT_ZERBROCHENER_SPEER";
    /// <summary>
    /// The quest keys ITEM_QUEST_ALTER_SCHLUESSEL and ITEM_QUEST_ALTER_SCHLUESSEL_2 differ only by
    /// _2. ItemQuestBeweisstueck and ItemQuestBeweisstueck2 follow the same pattern.
    /// </summary>
    public const string ItemQuestAlterSchluessel = "ITEM_QUEST_ALTER_SCHLUESSEL";
    public const string ItemQuestAlterSchluessel2 = "ITEM_QUEST_ALTER_SCHLUESSEL_2";

    public const string ItemQuestAlteKarte = "ITEM_QUEST_ALTE_KARTE";
    public const string ItemQuestAlteUrkunde = "ITEM_QUEST_ALTE_URKUNDE";
    public const string ItemQuestBanditenTagebuch = "ITEM_QUEST_BANDITEN_TAGEBUCH";
    public const string ItemQuestBandDerEwigkeit = "ITEM_QUEST_BAND_DER_EWIGKEIT";
    public const string ItemQuestBeweisstueck = "ITEM_QUEST_BEWEISSTUECK";

    public const string ItemQuestBeweisstueck2 = "ITEM_QUEST_BEWEISSTUECK_2";
    public const string ItemQuestEisigerKnochenQ = "ITEM_QUEST_EISIGER_KNOCHEN_Q";
    public const string ItemQuestEisigesLeder = "ITEM_QUEST_EISIGES_LEDER";
    public const string ItemQuestEiskristall = "ITEM_QUEST_EISKRISTALL";
    public const string ItemQuestEiszahn = "ITEM_QUEST_EISZAHN";

    public const string ItemQuestErbeuteterBeutel = "ITEM_QUEST_ERBEUTETER_BEUTEL";
    public const string ItemQuestErbeutetePlaene = "ITEM_QUEST_ERBEUTETE_PLAENE";
    public const string ItemQuestErzbeutel = "ITEM_QUEST_ERZBEUTEL";
    public const string ItemQuestEssenzDerLoyalitaet = "ITEM_QUEST_ESSENZ_DER_LOYALITAET";
    public const string ItemQuestFederDerLiebe = "ITEM_QUEST_FEDER_DER_LIEBE";

    public const string ItemQuestFrostWurzel = "ITEM_QUEST_FROST_WURZEL";
    public const string ItemQuestGefrorenesErz = "ITEM_QUEST_GEFRORENES_ERZ";
    public const string ItemQuestGeheimerBrief = "ITEM_QUEST_GEHEIMER_BRIEF";
    public const string ItemQuestGesegnetesGolderz = "ITEM_QUEST_GESEGNETES_GOLDERZ";
    public const string ItemQuestKraeuterbeutel = "ITEM_QUEST_KRAEUTERBEUTEL";

    public const string ItemQuestKriegsplaene = "ITEM_QUEST_KRIEGSPLAENE";
    public const string ItemQuestMedizinZutaten = "ITEM_QUEST_MEDIZIN_ZUTATEN";
    public const string ItemQuestMondlichtLilie = "ITEM_QUEST_MONDLICHT_LILIE";
    public const string ItemQuestRaeuberband = "ITEM_QUEST_RAEUBERBAND";
    public const string ItemQuestReinerDiamant = "ITEM_QUEST_REINER_DIAMANT";

    public const string ItemQuestReisetagebuch = "ITEM_QUEST_REISETAGEBUCH";
    public const string ItemQuestSchmuckkaestchen = "ITEM_QUEST_SCHMUCKKAESTCHEN";
    public const string ItemQuestSchneeBeeren = "ITEM_QUEST_SCHNEE_BEEREN";
    public const string ItemQuestSeidenspitze = "ITEM_QUEST_SEIDENSPITZE";
    public const string ItemQuestSeltsamesElixier = "ITEM_QUEST_SELTSAMES_ELIXIER";

    public const string ItemQuestSteckbrief = "ITEM_QUEST_STECKBRIEF";
    public const string ItemQuestTagebuchseiten = "ITEM_QUEST_TAGEBUCHSEITEN";
    public const string ItemQuestTraeneDerGoettin = "ITEM_QUEST_TRAENE_DER_GOETTIN";
    public const string ItemQuestUraltesRelikt = "ITEM_QUEST_URALTES_RELIKT";
    public const string ItemQuestVerlorenerRing = "ITEM_QUEST_VERLORENER_RING";

    public const string ItemQuestVerloreneBrosche = "ITEM_QUEST_VERLORENE_BROSCHE";
    public const string ItemQuestVerloreneTasche = "ITEM_QUEST_VERLORENE_TASCHE";
    public const string ItemQuestWinterpelz = "ITEM_QUEST_WINTERPELZ";
    public const string ItemMatGiftigerStachel = "ITEM_MAT_GIFTIGER_STACHEL";
    public const string ItemMatGiftsack = "ITEM_MAT_GIFTSACK";

    public const string ItemMatKlebrigerFaden = "ITEM_MAT_KLEBRIGER_FADEN";
    public const string ItemMatKoeniginnenAuge = "ITEM_MAT_KOENIGINNEN_AUGE";
    public const string ItemMatKokonDesOpfers = "ITEM_MAT_KOKON_DES_OPFERS";
    public const string ItemMatNetzgewebterRing = "ITEM_MAT_NETZGEWEBTER_RING";
    public const string ItemMatSpinnenei = "ITEM_MAT_SPINNENEI";

    public const string ItemMatSpinnenChitin = "ITEM_MAT_SPINNEN_CHITIN";
    public const string ItemMatAltesZauberbuch = "ITEM_MAT_ALTES_ZAUBERBUCH";
    public const string ItemMatAugeDerWahrheit = "ITEM_MAT_AUGE_DER_WAHRHEIT";
    public const string ItemMatEsoterischerDolch = "ITEM_MAT_ESOTERISCHER_DOLCH";
    public const string ItemMatEsoterischerSchluessel = "ITEM_MAT_ESOTERISCHER_SCHLUESSEL";

    public const string ItemMatEsoterischeRune = "ITEM_MAT_ESOTERISCHE_RUNE";
    public const string ItemMatGebetsbuch = "ITEM_MAT_GEBETSBUCH";
    public const string ItemMatGebetsperlen = "ITEM_MAT_GEBETSPERLEN";
    public const string ItemMatMagischesElixier = "ITEM_MAT_MAGISCHES_ELIXIER";
    public const string ItemMatMagischesPendel = "ITEM_MAT_MAGISCHES_PENDEL";

    public const string ItemMatOpferrauchGefaess = "ITEM_MAT_OPFERRAUCH_GEFAESS";
    /// <summary>
    /// ITEM_MAT_OPFERSCHALE and ITEM_MAT_OPFER_SCHALE on the next line differ only by one
    /// underscore. They are two independent keys, each with its own translation entry.
    /// </summary>
    public const string ItemMatOpferschale = "ITEM_MAT_OPFERSCHALE";
    public const string ItemMatOpferSchale = "ITEM_MAT_OPFER_SCHALE";
    public const string ItemMatRitualglocke = "ITEM_MAT_RITUALGLOCKE";
    public const string ItemMatRitusOpfergabe = "ITEM_MAT_RITUS_OPFERGABE";

    public const string ItemMatRolleDerErleuchtung = "ITEM_MAT_ROLLE_DER_ERLEUCHTUNG";
    public const string ItemMatSchutzAmulett = "ITEM_MAT_SCHUTZ_AMULETT";
    public const string ItemMatSeelenSpiegel = "ITEM_MAT_SEELEN_SPIEGEL";
    public const string ItemMatTempelgong = "ITEM_MAT_TEMPELGONG";
    public const string ItemMatTempelkerze = "ITEM_MAT_TEMPELKERZE";

    public const string ItemMatTempelregeln = "ITEM_MAT_TEMPELREGELN";
    public const string ItemMatTempelschal = "ITEM_MAT_TEMPELSCHAL";
    public const string ItemMatWeihrauchBuendel = "ITEM_MAT_WEIHRAUCH_BUENDEL";
    public const string ItemMatWeihwasserkrug = "ITEM_MAT_WEIHWASSERKRUG";
    public const string ItemMatZeremonienKelch = "ITEM_MAT_ZEREMONIEN_KELCH";

    public const string ItemMatAlrauneWurzel = "ITEM_MAT_ALRAUNE_WURZEL";
    public const string ItemMatAlteWaldkarte = "ITEM_MAT_ALTE_WALDKARTE";
    public const string ItemMatDornenFalle = "ITEM_MAT_DORNEN_FALLE";
    public const string ItemMatDunkelPilze = "ITEM_MAT_DUNKEL_PILZE";
    public const string ItemMatEwigeFlamme = "ITEM_MAT_EWIGE_FLAMME";

    public const string ItemMatGeisterAugeVw = "ITEM_MAT_GEISTER_AUGE_VW";
    public const string ItemMatGiftBeeren = "ITEM_MAT_GIFT_BEEREN";
    public const string ItemMatKristallisierteFurcht = "ITEM_MAT_KRISTALLISIERTE_FURCHT";
    public const string ItemMatNachtschattenBluete = "ITEM_MAT_NACHTSCHATTEN_BLUETE";
    public const string ItemMatSchattenBlatt = "ITEM_MAT_SCHATTEN_BLATT";

    public const string ItemMatSchattenPelz = "ITEM_MAT_SCHATTEN_PELZ";
    public const string ItemMatSpiegelScherbe = "ITEM_MAT_SPIEGEL_SCHERBE";
    public const string ItemMatSpinnenGiftampulle = "ITEM_MAT_SPINNEN_GIFTAMPULLE";
    public const string ItemMatVerfluchterDolch = "ITEM_MAT_VERFLUCHTER_DOLCH";
    public const string ItemMatVerzaubertesAmulett = "ITEM_MAT_VERZAUBERTES_AMULETT";

    public const string ItemMatWurzelPeitsche = "ITEM_MAT_WURZEL_PEITSCHE";
    public const string ItemMatAlteSchriftrolle = "ITEM_MAT_ALTE_SCHRIFTROLLE";
    public const string ItemMatEchsenhaut = "ITEM_MAT_ECHSENHAUT";
    public const string ItemMatKaktusfrucht = "ITEM_MAT_KAKTUSFRUCHT";
    public const string ItemMatKristallsplitter = "ITEM_MAT_KRISTALLSPLITTER";

    public const string ItemMatNomadenmuenze = "ITEM_MAT_NOMADENMUENZE";
    public const string ItemMatNomadenMaske = "ITEM_MAT_NOMADEN_MASKE";
    public const string ItemMatOasenkrug = "ITEM_MAT_OASENKRUG";
    public const string ItemMatSanduhr = "ITEM_MAT_SANDUHR";
    public const string ItemMatSelteneBlume = "ITEM_MAT_SELTENE_BLUME";

    public const string ItemMatSkarabaeusAmulett = "ITEM_MAT_SKARABAEUS_AMULETT";
    public const string ItemMatSkarabaeusFigurine = "ITEM_MAT_SKARABAEUS_FIGURINE";
    public const string ItemMatSkorpionzange = "ITEM_MAT_SKORPIONZANGE";
    public const string ItemMatSonnenstein = "ITEM_MAT_SONNENSTEIN";
    public const string ItemMatVerwitterterDolch = "ITEM_MAT_VERWITTERTER_DOLCH";

    public const string ItemMatWasserflasche = "ITEM_MAT_WASSERFLASCHE";
    public const string ItemMatWuestensand = "ITEM_MAT_WUESTENSAND";
    /// <summary>
    /// ITEM_GUILD_COIN and the two ITEM_GEM_ keys end the German-named materials.
    /// ITEM_GUILD_SUCCESSOR later is another item key under a similar prefix.
    /// </summary>
    public const string ItemGuildCoin = "ITEM_GUILD_COIN";
    public const string ItemGemGreen = "ITEM_GEM_GREEN";
    public const string ItemGemRed = "ITEM_GEM_RED";

    /// <summary>
    /// STATUS_SLOW, STATUS_POISON, STATUS_BLEED and STATUS_STUNNED extend the STATUS_ group.
    /// STATUS_STUNNED is not the same text as STATUS_STUN above.
    /// </summary>
    public const string StatusSlow = "STATUS_SLOW";
    public const string StatusPoison = "STATUS_POISON";
    public const string StatusBleed = "STATUS_BLEED";
    public const string StatusStunned = "STATUS_STUNNED";
    public const string BuffActive = "BUFF_ACTIVE";
    /// <summary>
    /// The fishing action keys continue here. Some of these keys end in words joined by underscores
    /// (FISH_NO_ROD, FISH_NO_BAIT), unlike FISH_NOWATER above.
    /// </summary>
    public const string FishNoRod = "FISH_NO_ROD";
    public const string FishNoBait = "FISH_NO_BAIT";
    public const string FishBusy = "FISH_BUSY";
    public const string FishNothing = "FISH_NOTHING";
    public const string FishGot = "FISH_GOT";
    public const string FishSight = "FISH_SIGHT";
    public const string FishSightUnknown = "FISH_SIGHT_UNKNOWN";
    public const string FishRodPoint = "FISH_ROD_POINT";
    public const string FishRodFull = "FISH_ROD_FULL";
    public const string FishKilled = "FISH_KILLED";
    public const string FishKillEscaped = "FISH_KILL_ESCAPED";
    public const string FishKillBait = "FISH_KILL_BAIT";
    public const string FishGrilled = "FISH_GRILLED";
    public const string FishGrillHow = "FISH_GRILL_HOW";
    public const string FishFireOut = "FISH_FIRE_OUT";
    public const string FishBookPassive = "FISH_BOOK_PASSIVE";
    public const string FishKillHint = "FISH_KILL_HINT";
    /// <summary>
    /// There are eight ROD_ keys. PICK_ under mining has a matching set: upgrade, ok, fail, not
    /// full, max, level and points.
    /// </summary>
    public const string RodUpgrade = "ROD_UPGRADE";
    public const string RodUpgradeOk = "ROD_UPGRADE_OK";
    public const string RodUpgradeFail = "ROD_UPGRADE_FAIL";
    public const string RodNotFull = "ROD_NOT_FULL";
    public const string RodMax = "ROD_MAX";
    public const string RodLevel = "ROD_LEVEL";
    public const string RodPoints = "ROD_POINTS";
    public const string RodChance = "ROD_CHANCE";
    /// <summary>
    /// The rank keys GUILD_RANKS, GUILD_RANK_N and GUILD_RANK_NAME_HINT sit beside the fixed
    /// leader/officer/member keys above.
    /// </summary>
    public const string GuildRanks = "GUILD_RANKS";
    public const string GuildRankN = "GUILD_RANK_N";
    public const string GuildRankNameHint = "GUILD_RANK_NAME_HINT";
    /// <summary>
    /// There are four rights: write, skills, fighter and bank. Each is a fixed key.
    /// </summary>
    public const string GuildRightWrite = "GUILD_RIGHT_WRITE";
    public const string GuildRightSkills = "GUILD_RIGHT_SKILLS";
    public const string GuildRightFighter = "GUILD_RIGHT_FIGHTER";
    public const string GuildRightBank = "GUILD_RIGHT_BANK";
    public const string GuildNoticeDelete = "GUILD_NOTICE_DELETE";
    public const string GuildSuccessor = "GUILD_SUCCESSOR";
    public const string GuildSuccessorPick = "GUILD_SUCCESSOR_PICK";
    public const string GuildSuccessorFrom = "GUILD_SUCCESSOR_FROM";
    public const string GuildNewLeader = "GUILD_NEW_LEADER";
    public const string GuildAssignRank = "GUILD_ASSIGN_RANK";
    public const string GuildFoundInfo = "GUILD_FOUND_INFO";
    public const string GuildDisbandAtGuard = "GUILD_DISBAND_AT_GUARD";
    public const string GuildDisbandConfirm = "GUILD_DISBAND_CONFIRM";
    /// <summary>
    /// There are eleven GUILD_ERR_ keys, from level to invalid. GUILD_BANK_ERR_ and
    /// GUILD_SKILL_ERR_ are separate sets further down.
    /// </summary>
    public const string GuildErrLevel = "GUILD_ERR_LEVEL";
    public const string GuildErrGold = "GUILD_ERR_GOLD";
    public const string GuildErrNameTaken = "GUILD_ERR_NAME_TAKEN";
    public const string GuildErrLocked = "GUILD_ERR_LOCKED";
    public const string GuildErrKingdom = "GUILD_ERR_KINGDOM";
    public const string GuildErrBusy = "GUILD_ERR_BUSY";
    public const string GuildErrLeaderLeave = "GUILD_ERR_LEADER_LEAVE";
    public const string GuildErrNotLeader = "GUILD_ERR_NOT_LEADER";
    public const string GuildErrSuccLevel = "GUILD_ERR_SUCC_LEVEL";
    public const string GuildErrNoItem = "GUILD_ERR_NO_ITEM";
    public const string GuildErrInvalid = "GUILD_ERR_INVALID";
    public const string GuildEvDeclined = "GUILD_EV_DECLINED";
    public const string GuildEvExpired = "GUILD_EV_EXPIRED";
    public const string GuildEvInvited = "GUILD_EV_INVITED";
    public const string GuildMemberLeft = "GUILD_MEMBER_LEFT";
    public const string GuildKickedSelf = "GUILD_KICKED_SELF";
    public const string GuildBoard = "GUILD_BOARD";
    public const string ItemGuildSuccessor = "ITEM_GUILD_SUCCESSOR";
    public const string GuildDeleteBlocked = "GUILD_DELETE_BLOCKED";
    /// <summary>
    /// There are twenty GUILD_BANK_ keys. GUILD_BANK_LOG_LEVEL and GUILD_BANK_LOG_MANA come after
    /// the skill keys.
    /// </summary>
    public const string GuildBankTitle = "GUILD_BANK_TITLE";
    public const string GuildBankGold = "GUILD_BANK_GOLD";
    public const string GuildBankDeposit = "GUILD_BANK_DEPOSIT";
    public const string GuildBankWithdraw = "GUILD_BANK_WITHDRAW";
    public const string GuildBankHint = "GUILD_BANK_HINT";
    public const string GuildBankLog = "GUILD_BANK_LOG";
    public const string GuildBankItems = "GUILD_BANK_ITEMS";
    public const string GuildBankLogEmpty = "GUILD_BANK_LOG_EMPTY";
    public const string GuildBankLogDeposit = "GUILD_BANK_LOG_DEPOSIT";
    public const string GuildBankLogWithdraw = "GUILD_BANK_LOG_WITHDRAW";
    public const string GuildBankLogGoldIn = "GUILD_BANK_LOG_GOLD_IN";
    public const string GuildBankLogGoldOut = "GUILD_BANK_LOG_GOLD_OUT";
    public const string GuildBankErrRight = "GUILD_BANK_ERR_RIGHT";
    public const string GuildBankErrFar = "GUILD_BANK_ERR_FAR";
    public const string GuildBankErrItem = "GUILD_BANK_ERR_ITEM";
    public const string GuildBankErrFull = "GUILD_BANK_ERR_FULL";
    public const string GuildBankErrGoldFull = "GUILD_BANK_ERR_GOLD_FULL";
    public const string GuildBankErrNotEmpty = "GUILD_BANK_ERR_NOT_EMPTY";
    public const string GuildBankErrAmount = "GUILD_BANK_ERR_AMOUNT";
    public const string GuildBankErrOther = "GUILD_BANK_ERR_OTHER";
    public const string GuildBankAmountHint = "GUILD_BANK_AMOUNT_HINT";
    /// <summary>
    /// The text joins guild and land as GUILDLAND, and the same spelling is used in
    /// PORTAL_GUILDLAND, GUILDLAND_PLOT and GUILDLAND_CENTER.
    /// </summary>
    public const string MapGuildLandName = "MAP_GUILDLAND_NAME";
    public const string PortalGuildLand = "PORTAL_GUILDLAND";
    public const string GuildLandPlot = "GUILDLAND_PLOT";
    public const string GuildLandCenter = "GUILDLAND_CENTER";
    /// <summary>
    /// GuildMapName returns this key for level 10, MapGuildWar2Name for 11 and MapGuildWar3Name for
    /// 12.
    /// </summary>
    public const string MapGuildWar1Name = "MAP_GUILDWAR_1_NAME";
    public const string MapGuildWar2Name = "MAP_GUILDWAR_2_NAME";
    public const string MapGuildWar3Name = "MAP_GUILDWAR_3_NAME";
    /// <summary>
    /// There are twenty-six GUILD_SKILL_ and GUILD_TAB_ keys in this run, eleven of them under
    /// GUILD_SKILL_ERR_.
    /// </summary>
    public const string GuildTabInfo = "GUILD_TAB_INFO";
    public const string GuildTabSkills = "GUILD_TAB_SKILLS";
    public const string GuildSkillLevel = "GUILD_SKILL_LEVEL";
    public const string GuildSkillFree = "GUILD_SKILL_FREE";
    public const string GuildSkillWarOnly = "GUILD_SKILL_WAR_ONLY";
    public const string GuildSkillMana = "GUILD_SKILL_MANA";
    public const string GuildSkillManaInfo = "GUILD_SKILL_MANA_INFO";
    public const string GuildSkillFill = "GUILD_SKILL_FILL";
    public const string GuildSkillFillFull = "GUILD_SKILL_FILL_FULL";
    public const string GuildSkillLevelUp = "GUILD_SKILL_LEVEL_UP";
    public const string GuildSkillLevelMax = "GUILD_SKILL_LEVEL_MAX";
    public const string GuildSkillPoints = "GUILD_SKILL_POINTS";
    public const string GuildSkillMaster = "GUILD_SKILL_MASTER";
    public const string GuildSkillUse = "GUILD_SKILL_USE";
    public const string GuildSkillCost = "GUILD_SKILL_COST";
    public const string GuildSkillOnlineOnly = "GUILD_SKILL_ONLINE_ONLY";
    public const string GuildSkillErrMaxLevel = "GUILD_SKILL_ERR_MAX_LEVEL";
    public const string GuildSkillErrNoGold = "GUILD_SKILL_ERR_NO_GOLD";
    public const string GuildSkillErrNoPoints = "GUILD_SKILL_ERR_NO_POINTS";
    public const string GuildSkillErrMaxPoints = "GUILD_SKILL_ERR_MAX_POINTS";
    public const string GuildSkillErrUnknown = "GUILD_SKILL_ERR_UNKNOWN";
    public const string GuildSkillErrManaFull = "GUILD_SKILL_ERR_MANA_FULL";
    public const string GuildSkillErrAmount = "GUILD_SKILL_ERR_AMOUNT";
    public const string GuildSkillErrNoMana = "GUILD_SKILL_ERR_NO_MANA";
    public const string GuildSkillErrCooldown = "GUILD_SKILL_ERR_COOLDOWN";
    public const string GuildSkillErrNoWar = "GUILD_SKILL_ERR_NO_WAR";
    public const string GuildSkillErrNotLearned = "GUILD_SKILL_ERR_NOT_LEARNED";
    public const string GuildBankLogLevel = "GUILD_BANK_LOG_LEVEL";
    public const string GuildBankLogMana = "GUILD_BANK_LOG_MANA";
    /// <summary>
    /// There are six WAR_KIND_ keys: field, arena, flags, shield, annihilation and timeattack.
    /// </summary>
    public const string WarTab = "WAR_TAB";
    public const string WarRank = "WAR_RANK";
    public const string WarChallenge = "WAR_CHALLENGE";
    public const string WarGuildHint = "WAR_GUILD_HINT";
    public const string WarMinutes = "WAR_MINUTES";
    public const string WarPointLimit = "WAR_POINT_LIMIT";
    public const string WarSend = "WAR_SEND";
    public const string WarSoon = "WAR_SOON";
    public const string WarKindField = "WAR_KIND_FIELD";
    public const string WarKindArena = "WAR_KIND_ARENA";
    public const string WarKindFlags = "WAR_KIND_FLAGS";
    public const string WarKindShield = "WAR_KIND_SHIELD";
    public const string WarKindAnnihilation = "WAR_KIND_ANNIHILATION";
    public const string WarKindTimeattack = "WAR_KIND_TIMEATTACK";
    /// <summary>
    /// The war invite uses WAR_INVITE_TITLE and WAR_INVITE_TEXT, plus WAR_YES and WAR_NO instead of
    /// the COMMON_ yes and no keys.
    /// </summary>
    public const string WarInviteTitle = "WAR_INVITE_TITLE";
    public const string WarInviteText = "WAR_INVITE_TEXT";
    public const string WarJoinText = "WAR_JOIN_TEXT";
    public const string WarYes = "WAR_YES";
    public const string WarNo = "WAR_NO";
    public const string WarAnnounce = "WAR_ANNOUNCE";
    public const string WarStarted = "WAR_STARTED";
    public const string WarWon = "WAR_WON";
    public const string WarLost = "WAR_LOST";
    public const string WarDraw = "WAR_DRAW";
    public const string WarCancelled = "WAR_CANCELLED";
    public const string WarDeclined = "WAR_DECLINED";
    public const string WarExpired = "WAR_EXPIRED";
    public const string WarLeft = "WAR_LEFT";
    /// <summary>
    /// There are three war phases: announce, join and running.
    /// </summary>
    public const string WarPhaseAnnounce = "WAR_PHASE_ANNOUNCE";
    public const string WarPhaseJoin = "WAR_PHASE_JOIN";
    public const string WarPhaseRunning = "WAR_PHASE_RUNNING";
    public const string WarNone = "WAR_NONE";
    public const string WarFighters = "WAR_FIGHTERS";
    public const string WarFighting = "WAR_FIGHTING";
    public const string WarHistory = "WAR_HISTORY";
    public const string WarPendingOut = "WAR_PENDING_OUT";
    public const string WarJoinBtn = "WAR_JOIN_BTN";
    public const string WarCancel = "WAR_CANCEL";
    public const string WarBuff = "WAR_BUFF";
    /// <summary>
    /// There are seven WAR_ERR_ keys here. WAR_ERR_OBJECTIVE is declared after the objective keys.
    /// </summary>
    public const string WarErrLeader = "WAR_ERR_LEADER";
    public const string WarErrTerms = "WAR_ERR_TERMS";
    public const string WarErrTarget = "WAR_ERR_TARGET";
    public const string WarErrBusy = "WAR_ERR_BUSY";
    public const string WarErrFighters = "WAR_ERR_FIGHTERS";
    public const string WarErrOffline = "WAR_ERR_OFFLINE";
    public const string WarErrNow = "WAR_ERR_NOW";
    /// <summary>
    /// There are eight WAR_NOTICE_ keys, four of them about flags.
    /// </summary>
    public const string WarNoticeFlagTaken = "WAR_NOTICE_FLAG_TAKEN";
    public const string WarNoticeFlagDropped = "WAR_NOTICE_FLAG_DROPPED";
    public const string WarNoticeFlagReturned = "WAR_NOTICE_FLAG_RETURNED";
    public const string WarNoticeFlagCaptured = "WAR_NOTICE_FLAG_CAPTURED";
    public const string WarNoticeTarget = "WAR_NOTICE_TARGET";
    public const string WarNoticeRoundStart = "WAR_NOTICE_ROUND_START";
    public const string WarNoticeRoundEnd = "WAR_NOTICE_ROUND_END";
    public const string WarNoticeSpectator = "WAR_NOTICE_SPECTATOR";
    public const string WarRound = "WAR_ROUND";
    public const string WarRoleAttack = "WAR_ROLE_ATTACK";
    public const string WarRoleDefend = "WAR_ROLE_DEFEND";
    public const string WarSpectator = "WAR_SPECTATOR";
    /// <summary>
    /// There are five objective keys: flag, shield, cannon, hail and tower.
    /// </summary>
    public const string WarObjFlag = "WAR_OBJ_FLAG";
    public const string WarObjShield = "WAR_OBJ_SHIELD";
    public const string WarObjCannon = "WAR_OBJ_CANNON";
    public const string WarObjHail = "WAR_OBJ_HAIL";
    public const string WarObjTower = "WAR_OBJ_TOWER";
    public const string WarErrObjective = "WAR_ERR_OBJECTIVE";
    /// <summary>
    /// GuildMapName returns this key for level 13 and MapGuildwar5Name for 14. The field uses a
    /// lower-case w in Guildwar, but the text has the same MAP_GUILDWAR_n_NAME form as levels 10 to
    /// 12.
    /// </summary>
    public const string MapGuildwar4Name = "MAP_GUILDWAR_4_NAME";
    public const string MapGuildwar5Name = "MAP_GUILDWAR_5_NAME";
    /// <summary>
    /// The text is ITEMSHOP_, with no underscore between ITEM and SHOP. These keys are therefore
    /// outside a search for the ITEM_ prefix.
    /// </summary>
    public const string ItemShopTitle = "ITEMSHOP_TITLE";
    public const string ItemShopBalance = "ITEMSHOP_BALANCE";
    public const string ItemShopBuy = "ITEMSHOP_BUY";
    public const string ItemShopConfirm = "ITEMSHOP_CONFIRM";
    public const string ItemShopLoading = "ITEMSHOP_LOADING";
    public const string ItemShopEmpty = "ITEMSHOP_EMPTY";
    public const string ItemShopOk = "ITEMSHOP_OK";
    public const string ItemShopNotEnough = "ITEMSHOP_NOT_ENOUGH";
    public const string ItemShopOffline = "ITEMSHOP_OFFLINE";
    public const string ItemShopBusy = "ITEMSHOP_BUSY";
    public const string ItemShopUnknown = "ITEMSHOP_UNKNOWN";
    public const string ItemShopPending = "ITEMSHOP_PENDING";
    public const string ItemShopPendingFull = "ITEMSHOP_PENDING_FULL";
    public const string ItemShopRecovered = "ITEMSHOP_RECOVERED";
    public const string ItemShopButtonTip = "ITEMSHOP_BUTTON_TIP";
    /// <summary>
    /// INVENTORY_EXPANDED and INVENTORY_MAX_PAGES use the full INVENTORY_ spelling, unlike
    /// INV_LOCKED.
    /// </summary>
    public const string InventoryExpanded = "INVENTORY_EXPANDED";
    public const string InventoryMaxPages = "INVENTORY_MAX_PAGES";
    /// <summary>
    /// LEAD_ROLE_NONE is a fixed key that LeadRole also builds for the role id "none": "none"
    /// becomes NONE and gets the LEAD_ROLE_ prefix, giving the same text.
    /// </summary>
    public const string LeadSkillName = "LEAD_SKILL_NAME";
    public const string LeadSkillDesc = "LEAD_SKILL_DESC";
    public const string LeadRoleNone = "LEAD_ROLE_NONE";
    public const string LeadLockedAt = "LEAD_LOCKED_AT";
    public const string LeadTaken = "LEAD_TAKEN";
    public const string LeadNoBranchShort = "LEAD_NO_BRANCH_SHORT";
    public const string LeadMenuTitle = "LEAD_MENU_TITLE";
    public const string LeadLeaderShare = "LEAD_LEADER_SHARE";
    public const string LeadNextBook = "LEAD_NEXT_BOOK";
    /// <summary>
    /// LOADING_TIP is one key. The six TIP_*_B keys that follow have body texts only.
    /// </summary>
    public const string LoadingTip = "LOADING_TIP";
    public const string TipLootB = "TIP_LOOT_B";
    public const string TipDeathB = "TIP_DEATH_B";
    public const string TipStorageB = "TIP_STORAGE_B";
    public const string TipGuildB = "TIP_GUILD_B";
    public const string TipTeacherB = "TIP_TEACHER_B";
    public const string TipPvpB = "TIP_PVP_B";
    /// <summary>
    /// There are four LOAD_LORE_ keys: kingdoms, desert, fire and guildland.
    /// </summary>
    public const string LoadLoreKingdoms = "LOAD_LORE_KINGDOMS";
    public const string LoadLoreDesert = "LOAD_LORE_DESERT";
    public const string LoadLoreFire = "LOAD_LORE_FIRE";
    public const string LoadLoreGuildland = "LOAD_LORE_GUILDLAND";
    /// <summary>
    /// There are six ITEM_ARMOR_MAGE_ keys, from plain to dragon.
    /// </summary>
    public const string ItemArmorMagePlain = "ITEM_ARMOR_MAGE_PLAIN";
    public const string ItemArmorMageFire = "ITEM_ARMOR_MAGE_FIRE";
    public const string ItemArmorMageStar = "ITEM_ARMOR_MAGE_STAR";
    public const string ItemArmorMageHood = "ITEM_ARMOR_MAGE_HOOD";
    public const string ItemArmorMageBlack = "ITEM_ARMOR_MAGE_BLACK";
    public const string ItemArmorMageDragon = "ITEM_ARMOR_MAGE_DRAGON";
    /// <summary>
    /// There are twenty-nine MAIL_ keys before the errors. MAIL_SENDER_POSTOFFICE joins POST and
    /// OFFICE in its text.
    /// </summary>
    public const string MailEntry = "MAIL_ENTRY";
    public const string MailInbox = "MAIL_INBOX";
    public const string MailWrite = "MAIL_WRITE";
    public const string MailNewTitle = "MAIL_NEW_TITLE";
    public const string MailLetterTitle = "MAIL_LETTER_TITLE";
    public const string MailFrom = "MAIL_FROM";
    public const string MailTo = "MAIL_TO";
    public const string MailSubject = "MAIL_SUBJECT";
    public const string MailText = "MAIL_TEXT";
    public const string MailSend = "MAIL_SEND";
    public const string MailTake = "MAIL_TAKE";
    public const string MailDelete = "MAIL_DELETE";
    public const string MailDeleteAsk = "MAIL_DELETE_ASK";
    public const string MailReply = "MAIL_REPLY";
    public const string MailAttachment = "MAIL_ATTACHMENT";
    public const string MailGoldAmount = "MAIL_GOLD_AMOUNT";
    public const string MailGoldLine = "MAIL_GOLD_LINE";
    public const string MailAttachHint = "MAIL_ATTACH_HINT";
    public const string MailPostage = "MAIL_POSTAGE";
    public const string MailBoxCount = "MAIL_BOX_COUNT";
    public const string MailEmpty = "MAIL_EMPTY";
    public const string MailDaysLeft = "MAIL_DAYS_LEFT";
    public const string MailReturnedTag = "MAIL_RETURNED_TAG";
    public const string MailUnreadN = "MAIL_UNREAD_N";
    public const string MailNew = "MAIL_NEW";
    public const string MailSenderPostOffice = "MAIL_SENDER_POSTOFFICE";
    public const string MailReturnSubject = "MAIL_RETURN_SUBJECT";
    public const string MailReturnText = "MAIL_RETURN_TEXT";
    public const string MailWelcomeSubject = "MAIL_WELCOME_SUBJECT";
    public const string MailWelcomeText = "MAIL_WELCOME_TEXT";
    public const string MailSent = "MAIL_SENT";
    public const string MailTaken = "MAIL_TAKEN";
    public const string MailPartial = "MAIL_PARTIAL";
    public const string MailDeleted = "MAIL_DELETED";
    /// <summary>
    /// There are fifteen MAIL_ERR_ keys, from MAIL_ERR_NO_RECIPIENT to MAIL_ERR_OTHER.
    /// MAIL_ERR_NO_ATTACHMENTS and MAIL_ERR_NO_ATTACHMENT differ by one letter and are separate
    /// entries.
    /// </summary>
    public const string MailErrNoRecipient = "MAIL_ERR_NO_RECIPIENT";
    public const string MailErrSelf = "MAIL_ERR_SELF";
    public const string MailErrBoxFull = "MAIL_ERR_BOX_FULL";
    public const string MailErrRate = "MAIL_ERR_RATE";
    public const string MailErrSubject = "MAIL_ERR_SUBJECT";
    public const string MailErrTooLong = "MAIL_ERR_TOO_LONG";
    public const string MailErrNoAttachments = "MAIL_ERR_NO_ATTACHMENTS";
    public const string MailErrTooManyItems = "MAIL_ERR_TOO_MANY_ITEMS";
    public const string MailErrBadItem = "MAIL_ERR_BAD_ITEM";
    public const string MailErrNoGold = "MAIL_ERR_NO_GOLD";
    public const string MailErrGone = "MAIL_ERR_GONE";
    public const string MailErrNoAttachment = "MAIL_ERR_NO_ATTACHMENT";
    public const string MailErrBusy = "MAIL_ERR_BUSY";
    public const string MailErrCrossKingdom = "MAIL_ERR_CROSS_KINGDOM";
    public const string MailErrOther = "MAIL_ERR_OTHER";

    // --- Karte (Minimap + Weltkarte) ---

    public const string MapHoverCoords = "MAP_HOVER_COORDS";
    /// <summary>
    /// The numbered map keys carry their number in the text: MAP_2_ and MAP_18_ have yellow, red
    /// and blue forms, and 4 to 9 have one key each. No method in this class maps a number to them.
    /// </summary>
    public const string Map2YellowName = "MAP_2_YELLOW_NAME";

    public const string Map2RedName = "MAP_2_RED_NAME";
    public const string Map2BlueName = "MAP_2_BLUE_NAME";
    public const string Map4Name = "MAP_4_NAME";
    public const string Map5Name = "MAP_5_NAME";
    public const string Map6Name = "MAP_6_NAME";

    public const string Map7Name = "MAP_7_NAME";
    public const string Map8Name = "MAP_8_NAME";
    public const string Map9Name = "MAP_9_NAME";
    public const string Map18YellowName = "MAP_18_YELLOW_NAME";
    public const string Map18RedName = "MAP_18_RED_NAME";

    public const string Map18BlueName = "MAP_18_BLUE_NAME";
    /// <summary>
    /// PORTAL_TO and PORTAL_SEALED extend the PORTAL_ keys declared earlier.
    /// </summary>
    public const string PortalTo = "PORTAL_TO";
    public const string PortalSealed = "PORTAL_SEALED";
    public const string ItemMatApeArm = "ITEM_MAT_APE_ARM";
    public const string ItemMatApeEgg = "ITEM_MAT_APE_EGG";

    public const string ItemMatApeHand = "ITEM_MAT_APE_HAND";
    public const string ItemMatApeHead = "ITEM_MAT_APE_HEAD";
    public const string ItemMatApeCrystal = "ITEM_MAT_APE_CRYSTAL";
    public const string ItemMatApeMedallion = "ITEM_MAT_APE_MEDALLION";
    public const string ItemMatApeSkeleton = "ITEM_MAT_APE_SKELETON";

    public const string ItemMatApeStatue = "ITEM_MAT_APE_STATUE";
    /// <summary>
    /// Some materials exist as base, _PLUS and _MAGIC keys, such as the brown bear pelt, boar tusk,
    /// tiger pelt, white tiger fang, wolf pelt and wolf claw. Others have base and _PLUS only, such
    /// as the bear paw, bear heart, rune stone, tiger tail, wild dog tail and wolf skull.
    /// </summary>
    public const string ItemMatBearPaw = "ITEM_MAT_BEAR_PAW";
    public const string ItemMatBearPawPlus = "ITEM_MAT_BEAR_PAW_PLUS";
    public const string ItemMatBrownbearPelt = "ITEM_MAT_BROWNBEAR_PELT";
    public const string ItemMatBrownbearPeltPlus = "ITEM_MAT_BROWNBEAR_PELT_PLUS";

    public const string ItemMatBrownbearPeltMagic = "ITEM_MAT_BROWNBEAR_PELT_MAGIC";
    public const string ItemMatBearHeart = "ITEM_MAT_BEAR_HEART";
    public const string ItemMatBearHeartPlus = "ITEM_MAT_BEAR_HEART_PLUS";
    public const string ItemMatBoarTusk = "ITEM_MAT_BOAR_TUSK";
    public const string ItemMatBoarTuskPlus = "ITEM_MAT_BOAR_TUSK_PLUS";

    public const string ItemMatBoarTuskMagic = "ITEM_MAT_BOAR_TUSK_MAGIC";
    public const string ItemMatTigerPelt = "ITEM_MAT_TIGER_PELT";
    public const string ItemMatTigerPeltPlus = "ITEM_MAT_TIGER_PELT_PLUS";
    public const string ItemMatTigerPeltMagic = "ITEM_MAT_TIGER_PELT_MAGIC";
    public const string ItemMatRuneStone = "ITEM_MAT_RUNE_STONE";

    public const string ItemMatRuneStonePlus = "ITEM_MAT_RUNE_STONE_PLUS";
    public const string ItemMatTigerTail = "ITEM_MAT_TIGER_TAIL";
    public const string ItemMatTigerTailPlus = "ITEM_MAT_TIGER_TAIL_PLUS";
    public const string ItemMatWhitetigerFang = "ITEM_MAT_WHITETIGER_FANG";
    public const string ItemMatWhitetigerFangPlus = "ITEM_MAT_WHITETIGER_FANG_PLUS";

    public const string ItemMatWhitetigerFangMagic = "ITEM_MAT_WHITETIGER_FANG_MAGIC";
    public const string ItemMatWilddogTail = "ITEM_MAT_WILDDOG_TAIL";
    public const string ItemMatWilddogTailPlus = "ITEM_MAT_WILDDOG_TAIL_PLUS";
    public const string ItemMatWolfPelt = "ITEM_MAT_WOLF_PELT";
    public const string ItemMatWolfPeltPlus = "ITEM_MAT_WOLF_PELT_PLUS";

    public const string ItemMatWolfPeltMagic = "ITEM_MAT_WOLF_PELT_MAGIC";
    public const string ItemMatWolfClaw = "ITEM_MAT_WOLF_CLAW";
    public const string ItemMatWolfClawPlus = "ITEM_MAT_WOLF_CLAW_PLUS";
    public const string ItemMatWolfClawMagic = "ITEM_MAT_WOLF_CLAW_MAGIC";
    public const string ItemMatWolfSkull = "ITEM_MAT_WOLF_SKULL";

    public const string ItemMatWolfSkullPlus = "ITEM_MAT_WOLF_SKULL_PLUS";
    /// <summary>
    /// These are English-worded material keys. They are unrelated to the German-named ITEM_MAT_
    /// entries above, even where the meanings may overlap.
    /// </summary>
    public const string ItemMatToughThread = "ITEM_MAT_TOUGH_THREAD";
    public const string ItemMatAnimalSkull = "ITEM_MAT_ANIMAL_SKULL";
    public const string ItemMatChitinSpiny = "ITEM_MAT_CHITIN_SPINY";
    public const string ItemMatSpiderVenomVial = "ITEM_MAT_SPIDER_VENOM_VIAL";

    public const string ItemMatSpiderLeg = "ITEM_MAT_SPIDER_LEG";
    public const string ItemMatSpiderEye = "ITEM_MAT_SPIDER_EYE";
    public const string ItemMatStrangeEgg = "ITEM_MAT_STRANGE_EGG";
    public const string ItemMatSpiderFangDirty = "ITEM_MAT_SPIDER_FANG_DIRTY";
    public const string ItemMatSpiderSealSapphire = "ITEM_MAT_SPIDER_SEAL_SAPPHIRE";

    public const string ItemMatRendingFang = "ITEM_MAT_RENDING_FANG";
    public const string ItemMatLeatherScraps = "ITEM_MAT_LEATHER_SCRAPS";
    public const string ItemMatCocoonPouch = "ITEM_MAT_COCOON_POUCH";
    public const string ItemMatBone = "ITEM_MAT_BONE";
    public const string ItemMatHorn = "ITEM_MAT_HORN";

    public const string ItemMatPoisonPouch = "ITEM_MAT_POISON_POUCH";
    public const string ItemMatFurPouch = "ITEM_MAT_FUR_POUCH";
    public const string ItemMatOldKey = "ITEM_MAT_OLD_KEY";
    public const string ItemMatWornArmor = "ITEM_MAT_WORN_ARMOR";
    /// <summary>
    /// MINING_NAME is the only MINING_ key. All other mining texts use the shorter MINE_ prefix.
    /// </summary>
    public const string MiningName = "MINING_NAME";

    public const string MineLevel = "MINE_LEVEL";
    public const string MineNoPickaxe = "MINE_NO_PICKAXE";
    public const string MineFar = "MINE_FAR";
    public const string MineGone = "MINE_GONE";
    public const string MineBusy = "MINE_BUSY";

    public const string MineCancelled = "MINE_CANCELLED";
    public const string MineGot = "MINE_GOT";
    public const string MineMiss = "MINE_MISS";
    public const string MinePickFull = "MINE_PICK_FULL";
    public const string MineProgress = "MINE_PROGRESS";

    /// <summary>
    /// MINE_ADVANCED, MINE_READ_FAILED, MINE_MAX_RANK, MINE_WAITING and MINE_NO_EXP mirror the
    /// LANG_READ_ and PROF_ outcomes under their own prefix.
    /// </summary>
    public const string MineAdvanced = "MINE_ADVANCED";
    public const string MineReadFailed = "MINE_READ_FAILED";
    public const string MineMaxRank = "MINE_MAX_RANK";
    public const string MineWaiting = "MINE_WAITING";
    public const string MineNoExp = "MINE_NO_EXP";

    public const string MineBookTip = "MINE_BOOK_TIP";
    public const string MineRank = "MINE_RANK";
    public const string MineChance = "MINE_CHANCE";
    /// <summary>
    /// The PICK_ keys form a set parallel to the ROD_ keys. PICK_BUY has no ROD_ counterpart.
    /// </summary>
    public const string PickUpgrade = "PICK_UPGRADE";
    public const string PickUpgradeOk = "PICK_UPGRADE_OK";

    public const string PickUpgradeFail = "PICK_UPGRADE_FAIL";
    public const string PickNotFull = "PICK_NOT_FULL";
    public const string PickMax = "PICK_MAX";
    public const string PickLevel = "PICK_LEVEL";
    public const string PickPoints = "PICK_POINTS";

    public const string PickBuy = "PICK_BUY";
    /// <summary>
    /// The bear and tiger monsters each pair with a _HUNGRY key. Two more monsters appear later:
    /// MONSTER_BEAR and MONSTER_BEAR_HUNGRY, with no colour word.
    /// </summary>
    public const string MonsterBearBrown = "MONSTER_BEAR_BROWN";
    public const string MonsterBearBrownHungry = "MONSTER_BEAR_BROWN_HUNGRY";
    public const string MonsterBearBlack = "MONSTER_BEAR_BLACK";
    public const string MonsterBearBlackHungry = "MONSTER_BEAR_BLACK_HUNGRY";

    public const string MonsterBearGrizzly = "MONSTER_BEAR_GRIZZLY";
    public const string MonsterBearGrizzlyHungry = "MONSTER_BEAR_GRIZZLY_HUNGRY";
    public const string MonsterTiger = "MONSTER_TIGER";
    public const string MonsterTigerHungry = "MONSTER_TIGER_HUNGRY";
    public const string MonsterTigerWhite = "MONSTER_TIGER_WHITE";

    public const string MonsterTigerWhiteHungry = "MONSTER_TIGER_WHITE_HUNGRY";
    public const string MonsterBoarRed = "MONSTER_BOAR_RED";
    public const string MonsterBoarRedHungry = "MONSTER_BOAR_RED_HUNGRY";
    public const string MonsterBear = "MONSTER_BEAR";
    public const string MonsterBearHungry = "MONSTER_BEAR_HUNGRY";

    /// <summary>
    /// The gray wolf has four keys: base, HUNGRY, ALPHA and ALPHA_HUNGRY, the same shape as the
    /// blue wolf above.
    /// </summary>
    public const string MonsterWolfGray = "MONSTER_WOLF_GRAY";
    public const string MonsterWolfGrayHungry = "MONSTER_WOLF_GRAY_HUNGRY";
    public const string MonsterWolfGrayAlpha = "MONSTER_WOLF_GRAY_ALPHA";
    public const string MonsterWolfGrayAlphaHungry = "MONSTER_WOLF_GRAY_ALPHA_HUNGRY";
    public const string MonsterPurpleDragon = "MONSTER_PURPLE_DRAGON";

    public const string MonsterGnome = "MONSTER_GNOME";
    public const string MonsterDevoted = "MONSTER_DEVOTED";
    public const string MonsterAssassin = "MONSTER_ASSASSIN";
    public const string MonsterOathMage = "MONSTER_OATH_MAGE";
    public const string MonsterOathArcher = "MONSTER_OATH_ARCHER";

    public const string MonsterOathWhite = "MONSTER_OATH_WHITE";
    /// <summary>
    /// There are ten MOUNT_CALL_ keys. MountName("mount_call") would produce MOUNT_CALL_NAME, the
    /// same text as this constant.
    /// </summary>
    public const string MountCallName = "MOUNT_CALL_NAME";
    public const string MountCallChance = "MOUNT_CALL_CHANCE";
    public const string MountCallCost = "MOUNT_CALL_COST";
    public const string MountCallHint = "MOUNT_CALL_HINT";

    public const string MountCallOk = "MOUNT_CALL_OK";
    public const string MountCallFail = "MOUNT_CALL_FAIL";
    public const string MountCallNoGold = "MOUNT_CALL_NO_GOLD";
    public const string MountCallNoMount = "MOUNT_CALL_NO_MOUNT";
    public const string MountCallWait = "MOUNT_CALL_WAIT";

    /// <summary>
    /// There are three name-error keys, one each for character, guild and rank names.
    /// </summary>
    public const string NameErrCharacter = "NAME_ERR_CHARACTER";
    public const string NameErrGuild = "NAME_ERR_GUILD";
    public const string NameErrRank = "NAME_ERR_RANK";
    /// <summary>
    /// There are eight ITEM_NECRO_SICKLE_ keys, from rusty to lava.
    /// </summary>
    public const string ItemNecroSickleRusty = "ITEM_NECRO_SICKLE_RUSTY";
    public const string ItemNecroSickleJagged = "ITEM_NECRO_SICKLE_JAGGED";

    public const string ItemNecroSickleRune = "ITEM_NECRO_SICKLE_RUNE";
    public const string ItemNecroSickleMoon = "ITEM_NECRO_SICKLE_MOON";
    public const string ItemNecroSickleNature = "ITEM_NECRO_SICKLE_NATURE";
    public const string ItemNecroSickleDemon = "ITEM_NECRO_SICKLE_DEMON";
    public const string ItemNecroSickleGhost = "ITEM_NECRO_SICKLE_GHOST";

    public const string ItemNecroSickleLava = "ITEM_NECRO_SICKLE_LAVA";
    /// <summary>
    /// There are seven ninja armours, seven bows and nine daggers, each under its own
    /// ITEM_ARMOR_NINJA_, ITEM_NINJA_BOW_ or ITEM_NINJA_DAGGER_ prefix.
    /// </summary>
    public const string ItemArmorNinjaScarlet = "ITEM_ARMOR_NINJA_SCARLET";
    public const string ItemArmorNinjaIvory = "ITEM_ARMOR_NINJA_IVORY";
    public const string ItemArmorNinjaGuardian = "ITEM_ARMOR_NINJA_GUARDIAN";
    public const string ItemArmorNinjaFox = "ITEM_ARMOR_NINJA_FOX";

    public const string ItemArmorNinjaAssassin = "ITEM_ARMOR_NINJA_ASSASSIN";
    public const string ItemArmorNinjaYoungdragon = "ITEM_ARMOR_NINJA_YOUNGDRAGON";
    public const string ItemArmorNinjaBlackshadow = "ITEM_ARMOR_NINJA_BLACKSHADOW";
    public const string ItemNinjaBowLong = "ITEM_NINJA_BOW_LONG";
    public const string ItemNinjaBowBone = "ITEM_NINJA_BOW_BONE";

    public const string ItemNinjaBowRune = "ITEM_NINJA_BOW_RUNE";
    public const string ItemNinjaBowWhite = "ITEM_NINJA_BOW_WHITE";
    public const string ItemNinjaBowShatter = "ITEM_NINJA_BOW_SHATTER";
    public const string ItemNinjaBowLava = "ITEM_NINJA_BOW_LAVA";
    public const string ItemNinjaBowGuard = "ITEM_NINJA_BOW_GUARD";

    public const string ItemNinjaDaggerRusty = "ITEM_NINJA_DAGGER_RUSTY";
    public const string ItemNinjaDaggerSabre = "ITEM_NINJA_DAGGER_SABRE";
    public const string ItemNinjaDaggerGold = "ITEM_NINJA_DAGGER_GOLD";
    public const string ItemNinjaDaggerShadow = "ITEM_NINJA_DAGGER_SHADOW";
    public const string ItemNinjaDaggerSnake = "ITEM_NINJA_DAGGER_SNAKE";

    public const string ItemNinjaDaggerCurved = "ITEM_NINJA_DAGGER_CURVED";
    public const string ItemNinjaDaggerIce = "ITEM_NINJA_DAGGER_ICE";
    public const string ItemNinjaDaggerBone = "ITEM_NINJA_DAGGER_BONE";
    public const string ItemNinjaDaggerVampire = "ITEM_NINJA_DAGGER_VAMPIRE";
    /// <summary>
    /// NPC_GUILD_GUARD, NPC_TELEPORTER and NPC_PIONEER pair with the DIALOG_GREET_ keys after the
    /// next comment. DIALOG_GREET_CITY_GUARD has no matching NPC_CITY_GUARD here.
    /// </summary>
    public const string NpcGuildGuard = "NPC_GUILD_GUARD";

    public const string NpcTeleporter = "NPC_TELEPORTER";
    public const string NpcPioneer = "NPC_PIONEER";

    // Stimmen der Wegpunkt-Torwachen.
    public const string DialogGreetGuildGuard = "DIALOG_GREET_GUILD_GUARD";
    public const string DialogGreetCityGuard = "DIALOG_GREET_CITY_GUARD";
    public const string DialogGreetTeleporter = "DIALOG_GREET_TELEPORTER";
    public const string DialogGreetPioneer = "DIALOG_GREET_PIONEER";
    /// <summary>
    /// MINIMAP_POSITION uses the same one-word MINIMAP spelling as MINIMAP_TITLE.
    /// </summary>
    public const string MinimapPosition = "MINIMAP_POSITION";
    /// <summary>
    /// There are six PORT_ keys. PORT_ is a different prefix from PORTAL_ and TELEPORTER_.
    /// </summary>
    public const string PortUsage = "PORT_USAGE";
    public const string PortNotFound = "PORT_NOT_FOUND";
    public const string PortAmbiguous = "PORT_AMBIGUOUS";
    public const string PortOtherKingdom = "PORT_OTHER_KINGDOM";
    public const string PortOtherChannel = "PORT_OTHER_CHANNEL";
    public const string PortBlocked = "PORT_BLOCKED";
    /// <summary>
    /// BOOST_ACTIVE and BOOST_STARTED are separate from BUFF_ACTIVE, BONUS_BOOST and COMBAT_BOOST.
    /// </summary>
    public const string BoostActive = "BOOST_ACTIVE";
    public const string BoostStarted = "BOOST_STARTED";
    /// <summary>
    /// There are six JAR_ keys, from on to active.
    /// </summary>
    public const string JarOn = "JAR_ON";
    public const string JarOff = "JAR_OFF";
    public const string JarDrained = "JAR_DRAINED";
    public const string JarMaxLevel = "JAR_MAX_LEVEL";
    public const string JarFill = "JAR_FILL";
    public const string JarActive = "JAR_ACTIVE";
    /// <summary>
    /// There are five ENCHANT_ keys. ENCHANT_DRAG is a usage hint, not a result.
    /// </summary>
    public const string EnchantOk = "ENCHANT_OK";
    public const string EnchantNotGear = "ENCHANT_NOT_GEAR";
    public const string EnchantNoBonuses = "ENCHANT_NO_BONUSES";
    public const string EnchantFull = "ENCHANT_FULL";
    public const string EnchantDrag = "ENCHANT_DRAG";
    /// <summary>
    /// There are four LINK_ keys. The INSPECT_ keys follow, and the field ItemInspectTitle stores
    /// INSPECT_TITLE, with no ITEM_ in its text.
    /// </summary>
    public const string LinkHow = "LINK_HOW";
    public const string LinkNoLens = "LINK_NO_LENS";
    public const string LinkNotGear = "LINK_NOT_GEAR";
    public const string LinkShows = "LINK_SHOWS";
    public const string InspectOwner = "INSPECT_OWNER";
    public const string ItemInspectTitle = "INSPECT_TITLE";
    /// <summary>
    /// CHEST_OK to CHEST_OFFLINE are separate from the EFFECT_CHEST_ results above.
    /// </summary>
    public const string ChestOk = "CHEST_OK";
    public const string ChestPending = "CHEST_PENDING";
    public const string ChestTooMany = "CHEST_TOO_MANY";
    public const string ChestOffline = "CHEST_OFFLINE";
    public const string LootRollSender = "LOOT_ROLL_SENDER";

    // Berufe: Reiten, Haustier, Alchemie
    public const string ProfRiding = "PROF_RIDING";
    /// <summary>
    /// The profession names come first; PROF_RIDING stands just before this line. The rest of the
    /// PROF_ family follows.
    /// </summary>
    public const string ProfPet = "PROF_PET";
    public const string ProfAlchemy = "PROF_ALCHEMY";
    public const string ProfRank = "PROF_RANK";
    public const string ProfAdvanced = "PROF_ADVANCED";

    /// <summary>
    /// The PROF_ outcome keys parallel LANG_READ_ and MINE_, so each system can word its progress
    /// messages independently.
    /// </summary>
    public const string ProfProgress = "PROF_PROGRESS";
    public const string ProfReadFailed = "PROF_READ_FAILED";
    public const string ProfMaxRank = "PROF_MAX_RANK";
    public const string ProfWaiting = "PROF_WAITING";
    public const string ProfNoExp = "PROF_NO_EXP";

    public const string ProfWrongBook = "PROF_WRONG_BOOK";
    public const string ProfBookTip = "PROF_BOOK_TIP";
    public const string ProfReadings = "PROF_READINGS";
    public const string ProfNextBook = "PROF_NEXT_BOOK";
    /// <summary>
    /// There are three PROF_BOOK_ keys, numbered 1 to 3, like the riding, pet and fishing items.
    /// </summary>
    public const string ProfBook1 = "PROF_BOOK_1";

    public const string ProfBook2 = "PROF_BOOK_2";
    public const string ProfBook3 = "PROF_BOOK_3";
    public const string ProfChance = "PROF_CHANCE";
    public const string ProfNoEffect = "PROF_NO_EFFECT";
    public const string PlayerMenuDuel = "PLAYER_MENU_DUEL";

    /// <summary>
    /// The duel and attack menu entries close the PLAYER_MENU_ set. DUEL_ keys follow.
    /// </summary>
    public const string PlayerMenuAttack = "PLAYER_MENU_ATTACK";
    public const string DuelInviteTitle = "DUEL_INVITE_TITLE";
    public const string DuelInviteText = "DUEL_INVITE_TEXT";
    public const string DuelVs = "DUEL_VS";
    public const string DuelStartsIn = "DUEL_STARTS_IN";

    public const string DuelFight = "DUEL_FIGHT";
    public const string DuelWon = "DUEL_WON";
    public const string DuelDeclined = "DUEL_DECLINED";
    public const string DuelVoid = "DUEL_VOID";
    public const string DuelExpired = "DUEL_EXPIRED";

    /// <summary>
    /// DUEL_LEVEL, DUEL_NOT_POSSIBLE and DUEL_LOCKED are separate entries from the PVP_ keys after
    /// them.
    /// </summary>
    public const string DuelLevel = "DUEL_LEVEL";
    public const string DuelNotPossible = "DUEL_NOT_POSSIBLE";
    public const string DuelLocked = "DUEL_LOCKED";
    public const string PvpSafeZone = "PVP_SAFE_ZONE";
    public const string PvpNotAllowed = "PVP_NOT_ALLOWED";

    public const string PvpDuelNotNow = "PVP_DUEL_NOT_NOW";
    public const string PvpKilledBy = "PVP_KILLED_BY";
    public const string PvpKilled = "PVP_KILLED";
    /// <summary>
    /// MENU_RESCUE has its outcomes in RESCUE_COMBAT and RESCUE_BUSY.
    /// </summary>
    public const string MenuRescue = "MENU_RESCUE";
    public const string RescueCombat = "RESCUE_COMBAT";

    public const string RescueBusy = "RESCUE_BUSY";

    // Schutz vor Fehlgriffen: wer reitet oder fischt, bekommt keinen Ersatz-Effekt.
    public const string MountNoSkill = "MOUNT_NO_SKILL";
    /// <summary>
    /// MOUNT_NO_FISHING pairs with MOUNT_NO_SKILL just above. Both must be translated.
    /// </summary>
    public const string MountNoFishing = "MOUNT_NO_FISHING";

    // Löschen: wer eingeloggt ist, muss sich erst austragen.
    public const string CharDeleteInWorld = "CHAR_DELETE_IN_WORLD";

    // Sitzung: Logout, Zeichenwahl, Beenden - gemeinsamer 10-Sekunden-Weg.
    public const string SessionLogoutIn = "SESSION_LOGOUT_IN";
    /// <summary>
    /// SESSION_LOGOUT_IN, SESSION_CHARACTER_IN and SESSION_QUIT_IN are three distinct texts.
    /// SESSION_CANCELLED and SESSION_IN_COMBAT are shared by all three.
    /// </summary>
    public const string SessionCharacterIn = "SESSION_CHARACTER_IN";
    public const string SessionQuitIn = "SESSION_QUIT_IN";
    public const string SessionCancelled = "SESSION_CANCELLED";
    public const string SessionInCombat = "SESSION_IN_COMBAT";

    // Sitzung: Handel, Kanalwechsel.
    public const string SessionTrade = "SESSION_TRADE";
    /// <summary>
    /// There are six SESSION_ keys for trade and channel. SESSION_CHANNEL_FULL is not the same key
    /// as CHANNEL_FULL in the server group.
    /// </summary>
    public const string SessionChannelSwitch = "SESSION_CHANNEL_SWITCH";
    public const string SessionChannelWait = "SESSION_CHANNEL_WAIT";
    public const string SessionChannelFull = "SESSION_CHANNEL_FULL";
    public const string SessionChannelSame = "SESSION_CHANNEL_SAME";
    public const string SessionChannelCombat = "SESSION_CHANNEL_COMBAT";

    // Kurzer Ladevorgang: Warten mit Anstand, Abbruch bleibt moeglich.
    public const string LoadingText = "LOADING_TEXT";
    /// <summary>
    /// SESSION_CANCEL_BUTTON is another cancel label, separate from BUTTON_CANCEL.
    /// </summary>
    public const string SessionCancelButton = "SESSION_CANCEL_BUTTON";

    // Bekannte Gegenstände: die Offhand des Kriegers.
    public const string ItemShieldWood = "ITEM_SHIELD_WOOD";
    /// <summary>
    /// There are eight ITEM_SHIELD_ keys. The first of them, ITEM_SHIELD_WOOD, sits just before
    /// this line.
    /// </summary>
    public const string ItemShieldSquare = "ITEM_SHIELD_SQUARE";
    public const string ItemShieldRuby = "ITEM_SHIELD_RUBY";
    public const string ItemShieldRune = "ITEM_SHIELD_RUNE";
    public const string ItemShieldFrost = "ITEM_SHIELD_FROST";
    public const string ItemShieldMagic = "ITEM_SHIELD_MAGIC";
    public const string ItemShieldSun = "ITEM_SHIELD_SUN";
    public const string ItemShieldHoly = "ITEM_SHIELD_HOLY";
    /// <summary>
    /// The field prefix Bonus does not mean BONUS_ here: these texts use IB_, as do the ItemBonus
    /// fields near the end. BonusExp, BonusSpeed and BonusAttack above store BONUS_.
    /// </summary>
    public const string BonusDefVsWarrior = "IB_DEF_VS_WARRIOR";
    public const string BonusDefVsNinja = "IB_DEF_VS_NINJA";
    public const string BonusDefVsMage = "IB_DEF_VS_MAGE";
    public const string BonusDefVsNecro = "IB_DEF_VS_NECRO";
    public const string BonusResSkill = "IB_RES_SKILL";

    /// <summary>
    /// The text is SHOPSTORAGE_ as one word, separate from the STORAGE_ vault keys.
    /// </summary>
    public const string ShopStorageTitle = "SHOPSTORAGE_TITLE";
    public const string ShopStorageCreateInfo = "SHOPSTORAGE_CREATE_INFO";
    public const string ShopStorageHint = "SHOPSTORAGE_HINT";
    public const string ShopStorageErrWithdrawOnly = "SHOPSTORAGE_ERR_WITHDRAW_ONLY";

    /// <summary>
    /// The SKILL_LV_ family continues SkillLvClassReset from far above. Its outcome keys parallel
    /// LANG_READ_, MINE_ and PROF_.
    /// </summary>
    public const string SkillLvAdvanced = "SKILL_LV_ADVANCED";
    public const string SkillLvProgress = "SKILL_LV_PROGRESS";
    public const string SkillLvFailed = "SKILL_LV_FAILED";
    public const string SkillLvNoBranch = "SKILL_LV_NO_BRANCH";
    public const string SkillLvWrongClass = "SKILL_LV_WRONG_CLASS";

    public const string SkillLvNotLearned = "SKILL_LV_NOT_LEARNED";
    public const string SkillLvNotMastered = "SKILL_LV_NOT_MASTERED";
    public const string SkillLvWrongStage = "SKILL_LV_WRONG_STAGE";
    public const string SkillLvMax = "SKILL_LV_MAX";
    public const string SkillLvWaiting = "SKILL_LV_WAITING";

    public const string SkillLvNoExp = "SKILL_LV_NO_EXP";
    /// <summary>
    /// SKILL_LV_FORGOTTEN and SKILL_LV_FORGET_MASTERED use different word forms, so both texts must
    /// be searched separately.
    /// </summary>
    public const string SkillLvForgotten = "SKILL_LV_FORGOTTEN";
    public const string SkillLvForgetMastered = "SKILL_LV_FORGET_MASTERED";
    public const string SkillLvResetDone = "SKILL_LV_RESET_DONE";
    public const string SkillLvFocused = "SKILL_LV_FOCUSED";

    public const string SkillLvFocusAlready = "SKILL_LV_FOCUS_ALREADY";
    public const string SkillLvWaitCleared = "SKILL_LV_WAIT_CLEARED";
    public const string SkillLvNothingToClear = "SKILL_LV_NOTHING_TO_CLEAR";
    /// <summary>
    /// There are four SKILL_LV_TEACHER_ keys: entry, done, too high and no gold.
    /// </summary>
    public const string SkillLvTeacherEntry = "SKILL_LV_TEACHER_ENTRY";
    public const string SkillLvTeacherDone = "SKILL_LV_TEACHER_DONE";

    public const string SkillLvTeacherTooHigh = "SKILL_LV_TEACHER_TOO_HIGH";
    public const string SkillLvTeacherNoGold = "SKILL_LV_TEACHER_NO_GOLD";
    public const string SkillLvNothingToReset = "SKILL_LV_NOTHING_TO_RESET";
    public const string SkillLvChoose = "SKILL_LV_CHOOSE";
    public const string SkillLvTipBooks = "SKILL_LV_TIP_BOOKS";

    public const string SkillLvTipNext = "SKILL_LV_TIP_NEXT";
    public const string SkillLvTipHint = "SKILL_LV_TIP_HINT";
    public const string SkillLvNotItem = "SKILL_LV_NOT_ITEM";
    public const string SkillLvPlaceholder = "SKILL_LV_PLACEHOLDER";
    public const string SkillLvOtherBranch = "SKILL_LV_OTHER_BRANCH";

    /// <summary>
    /// There are nine TELEPORTER_ keys, separate from EFFECT_TELEPORT_ and PORT_.
    /// </summary>
    public const string TeleporterEntry = "TELEPORTER_ENTRY";
    public const string TeleporterHint = "TELEPORTER_HINT";
    public const string TeleporterGold = "TELEPORTER_GOLD";
    public const string TeleporterNone = "TELEPORTER_NONE";
    public const string TeleporterClosed = "TELEPORTER_CLOSED";

    public const string TeleporterBusy = "TELEPORTER_BUSY";
    public const string TeleporterCombat = "TELEPORTER_COMBAT";
    public const string TeleporterOk = "TELEPORTER_OK";
    /// <summary>
    /// There are ten TOUCH_ keys, five of them for item actions.
    /// </summary>
    public const string TouchRide = "TOUCH_RIDE";
    public const string TouchChat = "TOUCH_CHAT";

    public const string TouchSystem = "TOUCH_SYSTEM";
    public const string TouchItemUse = "TOUCH_ITEM_USE";
    public const string TouchItemSpecial = "TOUCH_ITEM_SPECIAL";
    public const string TouchItemToBar = "TOUCH_ITEM_TO_BAR";
    public const string TouchItemDrop = "TOUCH_ITEM_DROP";

    public const string TouchItemHint = "TOUCH_ITEM_HINT";
    /// <summary>
    /// There are twenty-eight TRADE_ keys from here to TRADE_GOLD_CAP. TRADE_TITLE, TRADE_CONFIRM
    /// and TRADE_PARTNER are declared earlier.
    /// </summary>
    public const string TradeInviteTitle = "TRADE_INVITE_TITLE";
    public const string TradeInviteText = "TRADE_INVITE_TEXT";
    public const string TradeReady = "TRADE_READY";
    public const string TradeWaiting = "TRADE_WAITING";

    public const string TradeUnready = "TRADE_UNREADY";
    public const string TradeDone = "TRADE_DONE";
    public const string TradeCancelled = "TRADE_CANCELLED";
    public const string TradeDeclined = "TRADE_DECLINED";
    public const string TradeExpired = "TRADE_EXPIRED";

    public const string TradeFar = "TRADE_FAR";
    public const string TradeDead = "TRADE_DEAD";
    public const string TradeLeft = "TRADE_LEFT";
    public const string TradeChanged = "TRADE_CHANGED";
    public const string TradeBusy = "TRADE_BUSY";

    public const string TradeNotFound = "TRADE_NOT_FOUND";
    public const string TradeBlocked = "TRADE_BLOCKED";
    public const string TradeFullSelf = "TRADE_FULL_SELF";
    public const string TradeFullOther = "TRADE_FULL_OTHER";
    public const string TradeGoldBad = "TRADE_GOLD_BAD";

    public const string TradeNoTrade = "TRADE_NO_TRADE";
    public const string TradeCharged = "TRADE_CHARGED";
    public const string TradeTooMany = "TRADE_TOO_MANY";
    public const string TradeLocked = "TRADE_LOCKED";
    public const string TradeGoldCap = "TRADE_GOLD_CAP";

    /// <summary>
    /// TransformCode at the end only changes a code to upper case. It does not add a TRANSFORM_
    /// prefix like the two constants here.
    /// </summary>
    public const string TransformSkillName = "TRANSFORM_SKILL_NAME";
    public const string TransformTooltip = "TRANSFORM_TOOLTIP";

    public const string UpgradePreview = "UPGRADE_PREVIEW";
    public const string UpgradeUsable = "UPGRADE_USABLE";

    /// <summary>
    /// The field is SkillMentalPower, but its text is SKILL_WARRIOR_MENTAL_POWER. The other skill
    /// names have no class word.
    /// </summary>
    public const string SkillMentalPower = "SKILL_WARRIOR_MENTAL_POWER";
    public const string ItemSkillbookMentalPower = "ITEM_SKILLBOOK_MENTAL_POWER";
    public const string ItemForgetMentalPower = "ITEM_FORGET_MENTAL_POWER";
    public const string SkillTipVulnerability = "SKILL_TIP_VULNERABILITY";

    /// <summary>
    /// The ItemBonus fields store IB_ texts, the same family as the BonusDefVs keys above.
    /// </summary>
    public const string ItemBonusAttackSpeed = "IB_ATTACK_SPEED";
    public const string ItemBonusMoveSpeed = "IB_MOVE_SPEED";
    public const string ItemBonusStunChance = "IB_STUN_CHANCE";
    /// <summary>
    /// WINDOW_CLOSE and WINDOW_MINIMIZE are the last fixed keys. After them come the methods that
    /// map or build keys.
    /// </summary>
    public const string WindowClose = "WINDOW_CLOSE";
    public const string WindowMinimize = "WINDOW_MINIMIZE";

/// <summary>
/// AdventureMapName maps a level number to its map-name key with a switch on six constants: 15, 16,
/// 17, 20, 21 and 22. For example, 16 gives MapOrcValleyName and 18 gives string.Empty. The discard
/// arm covers every other int, so the switch never throws.
/// </summary>
public static string AdventureMapName(int level)
{
    // The arms are constant patterns, so the order in which they are written does not matter: 22
    // is listed before 20 and 21 with the same result. No level here overlaps GuildMapName's 10 to
    // 14.
    return level switch
    {
        15 => MapSpiderDenName,
        16 => MapOrcValleyName,
        17 => MapFireLandName,
        22 => MapIceLandName,
        20 => MapSpiderDungeon1Name,
        21 => MapSpiderDungeon2Name,
        _ => string.Empty
    };
}
/// <summary>
/// MountName removes every "mount_" in the id, upper-cases the rest and wraps it in MOUNT_ and
/// _NAME. For example, "mount_wolf" gives MOUNT_WOLF_NAME, and "wolf" without the prefix gives the
/// same result. The id must not be null, because Replace is an instance call on it.
/// </summary>
public static string MountName(string mountId)
{
    // Replace is case-sensitive and runs before the upper-casing. So "MOUNT_wolf" keeps its prefix
    // and becomes MOUNT_MOUNT_WOLF_NAME. ToUpperInvariant makes the result the same on every
    // system culture.
    return "MOUNT_" + mountId.Replace("mount_", string.Empty)
        .ToUpperInvariant() + "_NAME";
}

/// <summary>
/// MountBio builds its key the same way as MountName, ending in _BIO. For example, "mount_wolf"
/// gives MOUNT_WOLF_BIO. Changing how one method strips or cases the id without the other would
/// split a mount's name and biography keys.
/// </summary>
public static string MountBio(string mountId)
{
    return "MOUNT_" + mountId.Replace("mount_", string.Empty)
        .ToUpperInvariant() + "_BIO";
}

    /// <summary>Übersetzt einen Abfrage-Namen in die gerade gewählte Sprache.</summary>
    public static string Tr(string key)
    {
        // Godot returns the key text unchanged when no loaded translation has an entry for it. A
        // missing key therefore shows its raw upper-case text instead of failing.
        return Godot.TranslationServer.Translate(key);
    }
    /// <summary>
    /// Only Defense and Intelligence have their own arms. Every other BoostKind value, including an
    /// undefined one cast from an int, falls to DOCTOR_KIND_ATTACK.
    /// </summary>
    public static string DoctorKind(BoostKind kind) => kind switch
    {
        BoostKind.Defense => "DOCTOR_KIND_DEFENSE",
        BoostKind.Intelligence => "DOCTOR_KIND_INTELLIGENCE",
        _ => "DOCTOR_KIND_ATTACK"
    };

    /// <summary>
    /// DoctorError matches each code exactly and is case-sensitive. For example, "doctor_far" gives
    /// DOCTOR_ERR_FAR, while "Doctor_far", an unknown code or null all give DOCTOR_ERR_CONFIG
    /// through the discard arm.
    /// </summary>
    public static string DoctorError(string code) => code switch
    {
        "doctor_far" => "DOCTOR_ERR_FAR",
        "doctor_waiting" => "DOCTOR_ERR_WAITING",
        "doctor_no_item" => "DOCTOR_ERR_NO_ITEM",
        "doctor_no_recipe" => "DOCTOR_ERR_NO_RECIPE",
        "doctor_done" => "DOCTOR_ERR_DONE",
        "doctor_not_waiting" => "DOCTOR_ERR_NOT_WAITING",
        _ => "DOCTOR_ERR_CONFIG"
    };

    /// <summary>
    /// GuildMapName maps levels 10 to 14 to the five guild war map keys. For example, 13 gives
    /// MapGuildwar4Name, and any other level gives string.Empty.
    /// </summary>
    public static string GuildMapName(int level)
    {
// This is the same switch pattern as AdventureMapName. The discard arm keeps it total over int, so
// an unknown level yields string.Empty rather than an exception.
return level switch
        {
            10 => MapGuildWar1Name,
            11 => MapGuildWar2Name,
            12 => MapGuildWar3Name,
            13 => MapGuildwar4Name,
            14 => MapGuildwar5Name,
            _ => string.Empty
        };
    }
    /// <summary>
    /// LeadRole treats a null role as "", so null gives the bare prefix LEAD_ROLE_. For example,
    /// "a_b" gives LEAD_ROLE_A_B. Upper-casing uses the invariant culture, so the text does not
    /// change with the system language.
    /// </summary>
    public static string LeadRole(string roleId)
        => "LEAD_ROLE_" + (roleId ?? "").ToUpperInvariant();

    /// <summary>
    /// LeadEffect builds a key the same way as LeadRole, with the LEAD_FX_ prefix. For example,
    /// "a_b" gives LEAD_FX_A_B and null gives LEAD_FX_. No LEAD_FX_ constant exists in this class.
    /// </summary>
    public static string LeadEffect(string stat)
        => "LEAD_FX_" + (stat ?? "").ToUpperInvariant();

    /// <summary>
    /// LeadCode only upper-cases the code and adds no prefix. For example, "ab" gives AB, so the
    /// translation entry is the code itself in capitals, and null gives "".
    /// </summary>
    public static string LeadCode(string code)
        => (code ?? "").ToUpperInvariant();

    /// <summary>
    /// TransformCode has the same body as LeadCode: null gives "" and any other code is upper-cased
    /// with the invariant culture. The resulting key carries no TRANSFORM_ prefix.
    /// </summary>
    public static string TransformCode(string code)
        => (code ?? "").ToUpperInvariant();
}
