using Obverio.Shared;
using ObverioServer.Shared;

namespace Obverio.Server.Host;

/// <summary>
/// The running worlds: one <see cref="GameWorld"/> per map level, kingdom room and channel, made
/// when first needed and ticked together, and what a world leaves on a player for its host.
/// Everything that touches a world holds <see cref="Gate"/>.
/// </summary>
public sealed class WorldHost(CharacterStore store, Billing billing)
{
    public const float TickSeconds = 0.05f;

    public readonly object Gate = new();
    private readonly Dictionary<(int Level, KingdomId Room, int Channel), GameWorld> _worlds = new();
    // The kingdom a character travelled to visit, until it enters again.
    private readonly Dictionary<(int Account, int Slot), KingdomId> _visits = new();
    // The connection that plays each player; a new login of the same character takes it over.
    private readonly Dictionary<ServerPlayer, object> _owners = new();

    // What players share across worlds.
    public FriendDirectory Friends { get; } = new();
    public GuildDirectory Guilds { get; } = new();
    public MailDirectory Mail { get; } = new();
    public ChatHub Chat { get; } = new();
    public CharacterStore Store => store;

    public IEnumerable<GameWorld> Worlds => _worlds.Values;

    public GameWorld WorldFor(int level, KingdomId kingdom, int channel)
    {
        var room = MapLevels.RoomKingdom(kingdom, level);
        if (_worlds.TryGetValue((level, room, channel), out var world)) return world;
        var text = DataStore.Source.ReadText(MapLevels.GridFile(room, level))
                   ?? (MapLevels.LegacyGridFile(room, level) is { } legacy ? DataStore.Source.ReadText(legacy) : null);
        var grid = text == null ? null : WalkGrid.FromJson(text);
        var map = grid != null ? CometPlacement.MapFor(grid, level)
                               : new ServerMap(260f, MapLevels.HasTownSafeZone(level) ? 56f : 0f);
        world = new GameWorld(map, new SystemRandom())
        {
            Level = level, Kingdom = room, Channel = channel,
            Friends = Friends, Guilds = Guilds, Mail = Mail, Chat = Chat, NameTaken = store.NameTaken,
        };
        world.MoveRejected += (player, reason, x, z) =>
            GameLog.Warning($"move rejected ({reason}): {player.Sheet.Name} to {x:0.#}/{z:0.#} on level {level}");
        world.SpawnMonsters();
        world.SpawnPioneers();
        _worlds[(level, room, channel)] = world;
        return world;
    }

    /// <summary>Players on a channel, over all its worlds.</summary>
    public int PlayersOn(int channel) => _worlds.Where(w => w.Key.Channel == channel).Sum(w => w.Value.Players.Count);

    /// <summary>
    /// Puts the character of a hello into its world for the connection <paramref name="owner"/>,
    /// as staff when the account is; an error code, or null with the world and the player.
    /// </summary>
    public string? Enter(object owner, int account, HelloMsg hello, out GameWorld world, out ServerPlayer player, bool staff = false)
    {
        world = null!;
        player = null!;
        // The same character still in a world, lingering or on another connection, is taken over.
        foreach (var w in _worlds.Values)
            foreach (var p in w.Players)
                if (p.AccountId == account && p.Slot == hello.Slot && hello.Create == null)
                {
                    p.TakenOver = true;
                    w.ResumeAfterLinger(p);
                    (world, player) = (w, p);
                }
        if (player == null)
        {
            CharacterSheet sheet;
            float[]? position = null;
            if (hello.Create is { } create)
            {
                if (!NameRules.ValidCharacterName(create.Name)) return "name_invalid";
                if (store.NameTaken(create.Name)) return "name_taken";
                sheet = CharacterSheet.CreateNew(create.Name, create.Class, create.Kingdom);
            }
            else if (store.Load(account, hello.Slot) is { } save)
            {
                sheet = CharacterSheet.FromSave(save);
                position = save.Position;
            }
            else return "no_character";

            int channel = SessionRules.IsChannel(hello.Channel) ? hello.Channel : 1;
            // A full channel sends the player to the first one with room.
            if (SessionRules.IsFull(PlayersOn(channel)))
                channel = Enumerable.Range(1, Net.Channels).FirstOrDefault(c => !SessionRules.IsFull(PlayersOn(c)), channel);
            // A fighter of a war with its own map enters that war's room of the arena.
            if (GuildArenaSite.Is(sheet.MapLevel) && Guilds.Wars.RoomChannelOf(sheet.Name) is > 0 and var room) channel = room;
            // A map one may not come back to (an arena after its war, the staff's island) starts in town.
            else if (!MapLevels.CanResume(sheet.MapLevel, staff, sheet.Kingdom)) (sheet.MapLevel, position) = (1, null);
            var (x, z) = position is [var px, _, var pz] ? (px, pz) : MapLevels.TownStart;
            _visits.Remove((account, hello.Slot), out var visit);
            world = WorldFor(sheet.MapLevel, visit == default || visit == sheet.Kingdom ? sheet.Kingdom : visit, channel);
            player = world.Join(account, sheet, x, z);
            player.Slot = hello.Slot;
            if (store.LoadPart<StorageSave>(account, hello.Slot, "storage") is { } storage) player.Storage = StorageData.FromSave(storage);
            if (store.LoadPart<StorageSave>(account, hello.Slot, "shop_storage") is { } shop) player.ShopStorage = StorageData.FromSave(shop);
            Save(player);
        }
        player.IsStaff = staff;
        _owners[player] = owner;
        // The welcome is the connection's first message; what joining queued (a mail notice, ...) follows it.
        var joined = player.Outbox.ToArray();
        player.Outbox.Clear();
        player.Send(new WelcomeMsg
        {
            PlayerId = player.Id, Sheet = player.Sheet.ToSave(player.X, player.Z), X = player.X, Z = player.Z,
            MapLevel = player.Sheet.MapLevel,
            MapKingdom = (int)(MapLevels.IsSharedRoom(world.Level) ? player.Sheet.Kingdom : world.Kingdom),
            ServerTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        foreach (var message in joined) player.Send(message);
        return null;
    }

    /// <summary>Whether the connection still plays the player in the world.</summary>
    public bool Plays(object owner, GameWorld world, ServerPlayer player)
        => _owners.GetValueOrDefault(player) == owner && world.Players.Contains(player);

    /// <summary>Whether a newer connection plays the player now.</summary>
    public bool TakenFrom(object owner, ServerPlayer player)
        => _owners.TryGetValue(player, out var current) && current != owner;

    /// <summary>A closed connection: a fighting body lingers, any other leaves; both are saved.</summary>
    public void Disconnect(object owner, GameWorld world, ServerPlayer player)
    {
        if (!Plays(owner, world, player)) return;
        if (!world.TryBeginLinger(player)) Remove(world, player);
        else Save(player);
    }

    public void Tick()
    {
        lock (Gate)
        {
            // Friend requests wait on players in any world, so the host ages them once a tick.
            Friends.Tick(TickSeconds);
            foreach (var world in _worlds.Values.ToList())
            {
                world.Tick(TickSeconds);
                foreach (var player in world.Players.ToList()) CarryOut(world, player);
            }
            // Guild invites and handovers run out on time; once a second leaders long away hand over,
            // old letters expire, and guilds, letters and friendships are saved.
            Guilds.Expire();
            if (++_guildTicks % 20 == 0)
            {
                Guilds.Maintain();
                _guildFiles?.Save(Guilds);
                Mail.Maintain();
                SaveSocial(_worlds.Values.SelectMany(w => w.Players));
            }
        }
    }

    private SocialFiles? _socialFiles;

    /// <summary>Saves the letters and friendships, with the letters these players changed.</summary>
    private void SaveSocial(IEnumerable<ServerPlayer> players)
    {
        var letters = new List<long>();
        foreach (var player in players)
        {
            letters.AddRange(player.MailSave);
            player.MailSave.Clear();
            player.MailSaveDue = false;
        }
        _socialFiles?.Save(Mail, Friends, letters);
    }

    /// <summary>Restores the letters and friendships saved in the folder and from then on saves them there.</summary>
    public void LoadSocial(string folder)
    {
        _socialFiles = new SocialFiles(folder);
        lock (Gate) _socialFiles.Load(Mail, Friends, store.Characters());
    }

    private GuildFiles? _guildFiles;
    private int _guildTicks;

    /// <summary>Restores the guilds saved in the folder and from then on saves them there.</summary>
    public void LoadGuilds(string folder)
    {
        _guildFiles = new GuildFiles(folder);
        lock (Gate) _guildFiles.Load(Guilds);
    }

    /// <summary>What the world left on the player for its host.</summary>
    private void CarryOut(GameWorld world, ServerPlayer player)
    {
        // A body whose linger is over, or a player struck out for flooding, leaves the world.
        if (player.Lingering && player.LingerDue || player.Kicked) { Remove(world, player); return; }
        if (player.Exit.Due is { Length: > 0 } kind)
        {
            player.Exit.Due = "";
            Remove(world, player);
            player.Send(new LeaveDoneMsg { Kind = kind });
            return;
        }
        if (player.Travel is { } travel)
        {
            player.Travel = null;
            if (!MapLevels.IsKnown(travel.Level))
            {
                player.Sheet.Inventory.AddGold(travel.RefundGold);
                player.SheetDirty = true;
            }
            else Move(world, player, travel.Level, travel.X, travel.Z, world.Channel, travel.Visit);
        }
        else if (player.Exit.ChannelRequest is > 0 and var channel)
        {
            player.Exit.ChannelRequest = 0;
            if (SessionRules.IsFull(PlayersOn(channel))) player.Send(new ErrorMsg { Code = "channel_full" });
            else Move(world, player, world.Level, player.X, player.Z, channel, world.Kingdom);
        }
        // Mail that moved items or gold is saved with the character at once, so neither is doubled.
        if (player.MailSaveDue)
        {
            SaveSocial([player]);
            Save(player);
        }
        // Both sides of a finished trade are saved together, so neither save holds the goods twice.
        if (player.TradeSaveWith is { } partner)
        {
            player.TradeSaveWith = partner.TradeSaveWith = null;
            Save(player);
            Save(partner);
        }
        if (player.ItemShopRequest is { } request)
        {
            player.ItemShopRequest = null;
            ItemShop(world, player, request);
        }
        if (player.WrenchCreditDue)
        {
            player.WrenchCreditDue = false;
            var pending = player.Sheet.PendingWrenches;
            var credited = pending.Where(credit => billing.Credit(player.AccountId, credit)).ToList();
            if (pending.RemoveAll(credited.Contains) > 0) player.SheetDirty = true;
            player.Send(new WrenchChestMsg { Amount = credited.Sum(credit => credit.Amount), Pending = pending.Count > 0 });
        }
    }

    /// <summary>Takes the player out of its world and sends it to enter the target world again.</summary>
    private void Move(GameWorld world, ServerPlayer player, int level, float x, float z, int channel, KingdomId? visit)
    {
        player.TravelStarted = true;
        Leave(world, player);
        player.Sheet.MapLevel = level;
        SaveAt(player, x, z);
        if (visit is { } kingdom && kingdom != player.Sheet.Kingdom) _visits[(player.AccountId, player.Slot)] = kingdom;
        // Leaving a war's room, the client keeps the channel it came from (0 names none).
        player.Send(new TravelMsg { Level = level, X = x, Z = z, Channel = GuildWarMaps.IsRoomChannel(channel) ? 0 : channel });
    }

    private void ItemShop(GameWorld world, ServerPlayer player, ItemShopMsg request)
    {
        int account = player.AccountId;
        switch (request)
        {
            case ItemShopBuyMsg buy:
                player.ItemShopBusy = false;
                var entry = ItemShopCatalog.Current.Find(buy.EntryId)!;
                string code = !billing.TryCharge(account, entry.Price) ? "itemshop_not_enough"
                    : world.DeliverItemShop(player, entry, buy.PurchaseId) ? "ok" : "inventory_full";
                if (code == "inventory_full") billing.Refund(account, entry.Price);
                player.Send(new ItemShopResultMsg { EntryId = buy.EntryId, PurchaseId = buy.PurchaseId, Code = code, Balance = billing.Balance(account) });
                if (code == "ok") player.Send(world.ShopStorageState(player));
                break;
            default:
                // Opening and claiming: billing holds no purchase to hand out, so both show the shop.
                player.ItemShopOpenBusy = false;
                player.Send(new ItemShopStateMsg { Catalog = ItemShopCatalog.Current.ForPlayers(), Balance = billing.Balance(account) });
                break;
        }
    }

    private void Remove(GameWorld world, ServerPlayer player)
    {
        Leave(world, player);
        Save(player);
    }

    /// <summary>Takes the player out of its world and its connection, saving the letters it changed.</summary>
    private void Leave(GameWorld world, ServerPlayer player)
    {
        world.Leave(player);
        _owners.Remove(player);
        SaveSocial([player]);
    }

    public void Save(ServerPlayer player) => SaveAt(player, player.X, player.Z);

    /// <summary>The character's save, with its storages beside it, as standing at the spot.</summary>
    private void SaveAt(ServerPlayer player, float x, float z)
    {
        store.Save(player.AccountId, player.Slot, player.Sheet.ToSave(x, z));
        if (player.Storage is { } storage) store.SavePart(player.AccountId, player.Slot, "storage", storage.ToSave());
        if (player.ShopStorage is { } shop) store.SavePart(player.AccountId, player.Slot, "shop_storage", shop.ToSave());
    }

    public async Task RunAsync(CancellationToken cancel)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(TickSeconds));
        while (await timer.WaitForNextTickAsync(cancel)) Tick();
    }
}
