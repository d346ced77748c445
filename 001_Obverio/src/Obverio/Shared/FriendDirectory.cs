using System.Linq;

namespace Obverio.Shared;

/// <summary>
/// Per-character friend lists, friend requests, and the cross-map online view of friends.
/// Friendship is mutual once accepted, capped at <see cref="FriendRules.MaxFriends"/> each.
/// One request to someone already asking you accepts it instead of asking again.
/// Requests expire after a minute and are not remembered across restart; friendships are.
/// </summary>
public sealed class FriendDirectory
{
    private readonly object _gate = new();

    /// <summary>Friendships keyed by <see cref="FriendRules.Order"/>.</summary>
    private readonly Dictionary<(string, string), FriendPair> _pairs = new();

    /// <summary>Each person's friends, for cheap "who is online" work.</summary>
    private readonly Dictionary<string, HashSet<string>> _byKey = new(StringComparer.Ordinal);

    private readonly Dictionary<string, ServerPlayer> _online = new(StringComparer.Ordinal);

    /// <summary>Requests waiting on a player, newest last, keyed by the person asked.</summary>
    private readonly Dictionary<string, List<FriendRequest>> _incoming = new(StringComparer.Ordinal);

    /// <summary>When each player last sent anything, to stop request spam.</summary>
    private readonly Dictionary<string, Queue<long>> _recent = new(StringComparer.Ordinal);

    /// <summary>When each from/to pair last asked, to stop re-asking on a loop.</summary>
    private readonly Dictionary<(string, string), long> _lastAsked = new();

    /// <summary>Friendships to put in the next database save, as their pair keys.</summary>
    private readonly HashSet<(string, string)> _dirty = [];

    /// <summary>Unix seconds. A seam so tests can step time past the timers.</summary>
    public Func<long> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string KeyOf(ServerPlayer player) => FriendRules.Key(player.Sheet.Name);

    /// <summary>Whether friendships changed since the last save, so the caller saves once.</summary>
    public bool HasChanges { get { lock (_gate) return _dirty.Count > 0; } }

    /// <summary>How many friendships there are, for the server log.</summary>
    public int Count { get { lock (_gate) return _pairs.Count; } }

    /// <summary>Whether two people already have a friendship between them.</summary>
    public bool AreFriends(string first, string second)
    {
        lock (_gate) return _pairs.ContainsKey(FriendRules.Order(FriendRules.Key(first), FriendRules.Key(second)));
    }

    /// <summary>The shown names of someone's friends, sorted by name.</summary>
    public List<string> FriendsOf(string name)
    {
        lock (_gate)
            return Friends(FriendRules.Key(name))
                .Select(pair => pair.Other(FriendRules.Key(name)).Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Someone came online, so their friends see them as online again, and the reverse.</summary>
    public void Login(ServerPlayer player)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            _online[key] = player;

            // Their friends' saved entries for them get the current name and kingdom.
            foreach (var pair in Friends(key))
            {
                var name = player.Sheet.Name.Trim();
                var kingdom = player.Sheet.Kingdom;
                if (pair.AKey == key && (pair.AName != name || pair.AKingdom != kingdom))
                { pair.AName = name; pair.AKingdom = kingdom; _dirty.Add((pair.AKey, pair.BKey)); }
                else if (pair.BKey == key && (pair.BName != name || pair.BKingdom != kingdom))
                { pair.BName = name; pair.BKingdom = kingdom; _dirty.Add((pair.AKey, pair.BKey)); }
            }

            PushFriendsOf(key);
        }
    }

    /// <summary>Someone went offline. The requests waiting on them and the ones they sent end,
    /// and their friends see them offline. Friendships themselves are kept. A logout of a player
    /// who is no longer the one online under that name is ignored.</summary>
    public void Logout(ServerPlayer player)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            // A stale logout, such as from an earlier session replaced by a newer login under the
            // same name, must not take the current session offline or end its requests.
            if (!_online.TryGetValue(key, out var online) || !ReferenceEquals(online, player)) return;
            _online.Remove(key);

            // Requests waiting on the leaver simply go, with no notice, since the leaver is gone;
            // requests they sent are then cleared from every other list and each target is told.
            _incoming.Remove(key);
            // Iterates a snapshot because emptied lists are removed from the dictionary inside the
            // loop.
            foreach (var (target, list) in _incoming.ToList())
            {
                if (list.RemoveAll(request => request.FromKey == key) > 0)
                    SendTo(target, new FriendRequestEndMsg { From = player.Sheet.Name });
                if (list.Count == 0) _incoming.Remove(target);
            }
            PushFriendsOf(key);
        }
    }

    /// <summary>Their block list changed, so their friends' lists are rebuilt at once.</summary>
    public void BlocksChanged(ServerPlayer player) { lock (_gate) PushFriendsOf(KeyOf(player)); }

    /// <summary>The list as <paramref name="player"/> sees it, online names only to players not blocked.</summary>
    public FriendListMsg ListFor(ServerPlayer player)
    {
        lock (_gate) return BuildList(KeyOf(player));
    }

    /// <summary>
    /// Materialized to a list so callers may remove pairs while walking the result without
    /// disturbing the set.
    /// </summary>
    private IEnumerable<FriendPair> Friends(string key) =>
        _byKey.TryGetValue(key, out var set) ? set.Select(other => _pairs[FriendRules.Order(key, other)]).ToList() : [];

    private int FriendCount(string key) => _byKey.TryGetValue(key, out var set) ? set.Count : 0;

    private FriendListMsg BuildList(string key)
    {
        var msg = new FriendListMsg { Max = FriendRules.MaxFriends };
        foreach (var pair in Friends(key))
        {
            var (otherKey, otherName, kingdom) = pair.Other(key);
            msg.Friends.Add(new FriendView
            {
                Name = otherName, Kingdom = kingdom, Online = SeesOnline(key, otherKey),
            });
        }
        // Online friends come first, then by name ignoring case, so the list is stable between
        // pushes.
        msg.Friends = [.. msg.Friends.OrderByDescending(f => f.Online).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)];
        return msg;
    }

    /// <summary>Whether <paramref name="viewer"/> sees <paramref name="other"/> as online. Someone
    /// who blocks the viewer shows as offline to them.</summary>
    private bool SeesOnline(string viewer, string other)
    {
        if (!_online.TryGetValue(other, out var player)) return false;
        // The other player's block set is locked on its own object, so reads here can run
        // alongside changes made elsewhere under that same lock.
        lock (player.Blocked) return !player.Blocked.Contains(viewer);
    }

    private void PushFriendsOf(string key)
    {
        // Someone with no friends has no entry in the index, so there is no one to tell.
        if (!_byKey.TryGetValue(key, out var friends)) return;
        // Each friend gets the list rebuilt from their own point of view, so a block shows at once.
        foreach (var friend in friends)
            if (_online.TryGetValue(friend, out var player)) player.Send(BuildList(friend));
    }

    private void PushList(string key) { if (_online.TryGetValue(key, out var player)) player.Send(BuildList(key)); }

    private void SendTo(string key, ServerMsg message) { if (_online.TryGetValue(key, out var player)) player.Send(message); }

    private void AddPair(FriendPair pair)
    {
        // The pair is stored under its ordered keys and linked in both directions; the index and
        // the dictionary must stay in step, or Friends would throw looking up a missing pair.
        _pairs[(pair.AKey, pair.BKey)] = pair;
        Link(pair.AKey, pair.BKey);
        Link(pair.BKey, pair.AKey);
    }

    private void Link(string key, string other)
    {
        if (!_byKey.TryGetValue(key, out var set)) _byKey[key] = set = new HashSet<string>(StringComparer.Ordinal);
        set.Add(other);
    }

    private void RemovePair((string, string) id)
    {
        _pairs.Remove(id);
        Unlink(id.Item1, id.Item2);
        Unlink(id.Item2, id.Item1);
    }

    private void Unlink(string key, string other)
    {
        // An empty friend set is dropped, so a key in the index always means at least one friend.
        if (_byKey.TryGetValue(key, out var set) && set.Remove(other) && set.Count == 0) _byKey.Remove(key);
    }

    /// <summary>The pairs changed since the last call, and the ones removed, for the next save.</summary>
    public (List<FriendPair> Save, List<(string, string)> Remove, List<(string, string)> Taken) TakeChanges()
    {
        lock (_gate)
        {
            // The taken keys are cleared now and handed back as Taken, so a caller whose write
            // fails can pass them to Requeue and lose nothing.
            var keys = _dirty.ToList();
            _dirty.Clear();
            var save = new List<FriendPair>();
            var remove = new List<(string, string)>();
            foreach (var id in keys)
            {
                // A key no longer in the pairs means the friendship was removed, so it becomes a
                // delete; a live one is copied so the save cannot see later edits.
                if (_pairs.TryGetValue(id, out var pair)) save.Add(pair.Copy());
                else remove.Add(id);
            }
            return (save, remove, keys);
        }
    }

    /// <summary>Changed pairs whose write failed go back on the next pass.</summary>
    public void Requeue(IEnumerable<(string, string)> ids) { lock (_gate) foreach (var id in ids) _dirty.Add(id); }

    /// <summary>Replaces everything from the database on startup.</summary>
    public void Restore(IEnumerable<FriendPair> pairs)
    {
        lock (_gate)
        {
            _pairs.Clear();
            _byKey.Clear();
            foreach (var pair in pairs)
            {
                // Keys are recomputed from the stored name, falling back to the stored key, so
                // rows saved with a different key form still line up with today's lookups.
                var a = FriendRules.Key(pair.AName.Length > 0 ? pair.AName : pair.AKey);
                var b = FriendRules.Key(pair.BName.Length > 0 ? pair.BName : pair.BKey);
                // Empty keys and a person paired with themself are skipped rather than loaded.
                if (a.Length == 0 || b.Length == 0 || a == b) continue;
                var copy = pair.Copy();
                // When the recomputed keys come out in the other order, the sides are swapped so A
                // is always the ordinal smaller key, matching Order.
                if (string.CompareOrdinal(a, b) > 0)
                    copy = new FriendPair { AKey = b, AName = pair.BName, AKingdom = pair.BKingdom, BKey = a, BName = pair.AName, BKingdom = pair.AKingdom, Since = pair.Since };
                else { copy.AKey = a; copy.BKey = b; }
                AddPair(copy);
            }
        }
    }

    /// <summary>Copies of every pair, ordered by their keys.</summary>
    public List<FriendPair> All() { lock (_gate) return _pairs.Values.Select(p => p.Copy()).OrderBy(p => p.AKey).ThenBy(p => p.BKey).ToList(); }

    /// <summary>Asks someone to be your friend, and tells the asker how it went.</summary>
    public FriendResult Request(ServerPlayer from, string name)
    {
        var result = RequestCore(from, name, out var shownName);
        from.Send(new FriendNoticeMsg { Code = FriendResultCodes.Code(result), Name = shownName });
        return result;
    }

    private FriendResult RequestCore(ServerPlayer from, string name, out string shownName)
    {
        // The shown name starts as what was typed, so even an invalid request is echoed back to
        // the asker.
        shownName = (name ?? "").Trim();
        if (!FriendRules.ValidName(name)) return FriendResult.Invalid;
        var key = FriendRules.Key(name);
        var fromKey = KeyOf(from);

        lock (_gate)
        {
            if (key == fromKey) return FriendResult.Self;
            if (!_online.TryGetValue(key, out var target))
                return FriendResult.NotOnline;
            shownName = target.Sheet.Name;

            // Checked before the block and cap checks, so an existing friendship always reports
            // Already.
            if (_pairs.ContainsKey(FriendRules.Order(fromKey, key))) return FriendResult.Already;

            // Your own block list stops the request, even one that would accept theirs.
            lock (from.Blocked) if (from.Blocked.Contains(key)) return FriendResult.YouBlocked;
            // The asker's own cap is checked before the target's, so a full asker hears Full even
            // when both are full.
            if (FriendCount(fromKey) >= FriendRules.MaxFriends) return FriendResult.Full;
            if (FriendCount(key) >= FriendRules.MaxFriends) return FriendResult.TheirFull;

            // Asking back someone who asked you is agreeing, not a second request.
            if (_incoming.TryGetValue(fromKey, out var mine)
                && mine.FirstOrDefault(r => r.FromKey == key) is { } pending)
            {
                // The pending request is removed before befriending, and the asker's request
                // prompt from them is closed.
                RemoveRequest(fromKey, pending);
                from.Send(new FriendRequestEndMsg { From = target.Sheet.Name });
                Befriend(from, target);
                return FriendResult.Added;
            }

            // A repeat while one is still waiting reports Pending and does not count against the
            // rate limit.
            if (_incoming.TryGetValue(key, out var waiting)
                && waiting.Any(r => r.FromKey == fromKey))
                return FriendResult.Pending;

            var now = Now();
            if (RateExceeded(fromKey, key, now)) return FriendResult.Rate;
            // A full inbox is checked after the rate limit, so spam is reported as Rate first.
            if (waiting is { Count: >= FriendRules.MaxIncoming }) return FriendResult.Busy;
            // Recorded even when the request is then silently dropped for a block, so a blocked
            // sender meets the same limits as anyone.
            Remember(fromKey, key, now);

            // A request from someone they block is accepted as sent, so the blocked person cannot
            // tell, but it is never delivered.
            bool blocked;
            lock (target.Blocked) blocked = target.Blocked.Contains(fromKey);
            if (blocked) return FriendResult.Sent;

            // The list is made only when a request is actually delivered, so no empty list stays
            // behind.
            waiting ??= _incoming[key] = new();
            waiting.Add(new FriendRequest
            {
                FromKey = fromKey, FromName = from.Sheet.Name,
                FromKingdom = from.Sheet.Kingdom, Left = FriendRules.RequestSeconds,
            });
            target.Send(new FriendRequestRecvMsg { From = from.Sheet.Name, Kingdom = from.Sheet.Kingdom, Seconds = FriendRules.RequestSeconds });
            return FriendResult.Sent;
        }
    }

    /// <summary>Accepts or turns down a request, and reports the outcome to whoever asked.</summary>
    public FriendResult Answer(ServerPlayer target, string fromName, bool accept)
    {
        var key = KeyOf(target);
        var fromKey = FriendRules.Key(fromName);
        var shownName = (fromName ?? "").Trim();

        FriendResult result;
        FriendRequest? request;
        lock (_gate)
        {
            request = _incoming.TryGetValue(key, out var list)
                ? list.FirstOrDefault(r => r.FromKey == fromKey) : null;
            // A missing request, whether it lapsed or never existed, reports NotFound and tells
            // the asker nothing.
            if (request is null) { result = FriendResult.NotFound; }
            else
            {
                // The request is used up whatever the outcome, so a failed accept cannot be
                // retried from the same request.
                RemoveRequest(key, request);
                shownName = request.FromName;

                if (!accept) { SendTo(fromKey, new FriendNoticeMsg { Code = FriendResultCodes.Code(FriendResult.Declined), Name = target.Sheet.Name }); result = FriendResult.Declined; }
                else if (!_online.TryGetValue(fromKey, out var asker)) result = FriendResult.NotOnline;
                else if (_pairs.ContainsKey(FriendRules.Order(fromKey, key))) result = FriendResult.Already;
                else if (FriendCount(key) >= FriendRules.MaxFriends) result = FriendResult.Full;
                else if (FriendCount(fromKey) >= FriendRules.MaxFriends) result = FriendResult.TheirFull;
                else { Befriend(target, asker); return FriendResult.Added; }
            }
        }
        target.Send(new FriendNoticeMsg { Code = FriendResultCodes.Code(result), Name = shownName });
        return result;
    }

    /// <summary>Drops a friend, from either list. They see the name go.</summary>
    public FriendResult Remove(ServerPlayer player, string name)
    {
        var key = KeyOf(player);
        var otherKey = FriendRules.Key(name);
        var shownName = (name ?? "").Trim();

        FriendResult result;
        lock (_gate)
        {
            var id = FriendRules.Order(key, otherKey);
            if (!_pairs.TryGetValue(id, out var pair)) result = FriendResult.NotFound;
            else
            {
                shownName = pair.Other(key).Name;
                RemovePair(id);
                // The id is still marked dirty after removal so the next save turns it into a
                // delete.
                _dirty.Add(id);
                PushList(key);
                PushList(otherKey);
                result = FriendResult.Removed;
            }
        }
        player.Send(new FriendNoticeMsg { Code = FriendResultCodes.Code(result), Name = shownName });
        return result;
    }

    /// <summary>Removes a character's whole friend list and the requests waiting on them, for
    /// deleting the sheet. Returns how many friends went.</summary>
    public int DiscardAll(string name)
    {
        var key = FriendRules.Key(name);
        lock (_gate)
        {
            // A copy is walked because RemovePair changes the set that Friends read from.
            var pairs = Friends(key).ToList();
            foreach (var pair in pairs)
            {
                var id = (pair.AKey, pair.BKey);
                RemovePair(id);
                _dirty.Add(id);
                PushList(pair.Other(key).Key);
            }
            // Requests this character sent to others stay until they lapse.
            _incoming.Remove(key);
            return pairs.Count;
        }
    }

    /// <summary>Ages the waiting requests, telling both sides when one lapses, and clears old
    /// repeat entries.</summary>
    public void Tick(float dt)
    {
        lock (_gate)
        {
            foreach (var (target, list) in _incoming.ToList())
            {
                foreach (var request in list.ToList())
                {
                    // Only time passed in ticks ages a request, so it lapses about RequestSeconds
                    // after it was sent, e.g. 60 one-second ticks.
                    request.Left -= dt;
                    if (request.Left > 0) continue;
                    list.Remove(request);
                    // The target may be offline here, so their key stands in for the shown name.
                    var targetName = _online.TryGetValue(target, out var player) ? player.Sheet.Name : target;
                    SendTo(target, new FriendRequestEndMsg { From = request.FromName });
                    SendTo(request.FromKey, new FriendNoticeMsg { Code = "expired", Name = targetName });
                }
                if (list.Count == 0) _incoming.Remove(target);
            }

            var now = Now();
            // Repeat entries older than RepeatSeconds can no longer block a request, so they are
            // pruned to keep the map small.
            foreach (var key in _lastAsked.Where(e => now - e.Value >= FriendRules.RepeatSeconds).Select(e => e.Key).ToList())
                _lastAsked.Remove(key);
        }
    }

    /// <summary>The names waiting on someone.</summary>
    public List<string> RequestsFor(string name)
    {
        lock (_gate) return _incoming.TryGetValue(FriendRules.Key(name), out var list) ? [.. list.Select(r => r.FromName)] : [];
    }

    /// <summary>Two sheets become mutual friends, and any requests between them lapse.</summary>
    private void Befriend(ServerPlayer first, ServerPlayer second)
    {
        var firstKey = KeyOf(first);
        var secondKey = KeyOf(second);
        var (aKey, bKey) = FriendRules.Order(firstKey, secondKey);
        // a is whichever player's key sorted first, so the stored A side matches the key A.
        var a = aKey == firstKey ? first : second;
        var b = ReferenceEquals(a, first) ? second : first;

        var pair = new FriendPair
        {
            AKey = aKey, AName = a.Sheet.Name.Trim(), AKingdom = a.Sheet.Kingdom,
            BKey = bKey, BName = b.Sheet.Name.Trim(), BKingdom = b.Sheet.Kingdom,
            Since = Now(),
        };
        AddPair(pair);
        _dirty.Add((aKey, bKey));

        // Both directions are dropped, since either side may also have asked the other.
        DropRequest(firstKey, secondKey);
        DropRequest(secondKey, firstKey);

        first.Send(new FriendNoticeMsg { Code = FriendResultCodes.Code(FriendResult.Added), Name = second.Sheet.Name });
        second.Send(new FriendNoticeMsg { Code = FriendResultCodes.Code(FriendResult.Added), Name = first.Sheet.Name });
        first.Send(BuildList(firstKey));
        second.Send(BuildList(secondKey));
    }

    private void DropRequest(string targetKey, string fromKey)
    {
        if (!_incoming.TryGetValue(targetKey, out var list)) return;
        if (list.FirstOrDefault(r => r.FromKey == fromKey) is not { } request) return;
        RemoveRequest(targetKey, request);
        SendTo(targetKey, new FriendRequestEndMsg { From = request.FromName });
    }

    private void RemoveRequest(string targetKey, FriendRequest request)
    {
        if (!_incoming.TryGetValue(targetKey, out var list)) return;
        list.Remove(request);
        if (list.Count == 0) _incoming.Remove(targetKey);
    }

    private bool RateExceeded(string fromKey, string toKey, long now)
    {
        if (_lastAsked.TryGetValue((fromKey, toKey), out var asked)
            && now - asked < FriendRules.RepeatSeconds) return true;
        if (!_recent.TryGetValue(fromKey, out var queue)) return false;
        while (queue.Count > 0 && now - queue.Peek() >= 60) queue.Dequeue();
        // An empty window drops the whole entry so idle players leave nothing behind.
        if (queue.Count == 0) { _recent.Remove(fromKey); return false; }
        return queue.Count >= FriendRules.RatePerMinute;
    }

    private void Remember(string fromKey, string toKey, long now)
    {
        _lastAsked[(fromKey, toKey)] = now;
        if (!_recent.TryGetValue(fromKey, out var queue)) _recent[fromKey] = queue = new();
        queue.Enqueue(now);
    }
}
