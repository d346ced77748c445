namespace Obverio.Shared;

/// <summary>
/// Список писем: кому и кем. Живёт в памяти сервера и никому больше принадлежать не должен, потому что почта -
/// переписка между персонажами, а значит всегда упирается в имя, а не в игрока.
///
/// Получатель из любого окна правит одни и те же объекты, поэтому вся работа пересылает копию.
/// </summary>
public sealed class MailDirectory
{
    private readonly object _gate = new();
    /// <summary>
    /// Letters by id; _byRecipient holds the same ids grouped by ToKey. Add and Remove keep both in
    /// step, so never edit one directly.
    /// </summary>
    private readonly Dictionary<long, MailLetter> _letters = [];
    private readonly Dictionary<string, List<long>> _byRecipient = [];

    // Где живёт каждый персонаж и с какой стороны.
    private readonly Dictionary<string, (string Name, KingdomId Kingdom)> _names = [];
    /// <summary>
    /// Send times per sender key, oldest first. RateExceeded trims entries older than 60 seconds
    /// before counting.
    /// </summary>
    private readonly Dictionary<string, Queue<long>> _recent = [];
    /// <summary>
    /// Ids changed since the last TakeChanges. An id whose letter was removed stays here, so the
    /// save can erase it.
    /// </summary>
    private readonly HashSet<long> _dirty = [];
    private long _nextId = 1;

    /// <summary>По умолчанию - текущее время UTC в секундах.</summary>
    public Func<long> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public Func<IEnumerable<ServerPlayer>>? Online { get; set; }

    /// <summary>
    /// Read under the lock, because the dirty set is changed from other threads.
    /// </summary>
    public bool HasChanges { get { lock (_gate) { return _dirty.Count > 0; } } }
    public int Count { get { lock (_gate) { return _letters.Count; } } }

    /// <summary>Запоминает, где живёт персонаж.</summary>
    public void RegisterName(string name, KingdomId kingdom)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        lock (_gate)
            _names[MailRules.Key(name)] = (name.Trim(), kingdom);
    }

    /// <summary>Уводит персонажа из доставки.</summary>
    public void UnregisterName(string name)
    {
        lock (_gate)
            _names.Remove(MailRules.Key(name));
    }

    /// <summary>
    /// Стирает почтовый ящик персонажа целиком и уводит имя из доставки. Оставь письма - и они осядут
    /// у того, кто берёт имя после.
    /// </summary>
    public int DiscardBox(string name)
    {
        string key = MailRules.Key(name);
        lock (_gate)
        {
            _names.Remove(key);
            // Copy the box first, because Remove edits the recipient list while the loop runs.
            List<MailLetter> gone = [.. Box(key)];

            foreach (MailLetter letter in gone)
            {
                Remove(letter);
                // Mark removed ids dirty so the next save drops them from the file.
                _dirty.Add(letter.Id);
            }

            return gone.Count;
        }
    }

    /// <summary>Есть ли играемый персонаж с таким именем.</summary>
    public bool Exists(string name)
    {
        lock (_gate)
            return _names.ContainsKey(MailRules.Key(name));
    }


    /// <summary>
    /// Отправляет письмо. Предметы и золото уходят из отправителя сразу: посылка - деньги, а не просьба,
    /// их нельзя растратить, пока письмо в пути.
    /// </summary>
    public MailResult Send(ServerPlayer sender, string to, string subject, string text,
        IReadOnlyList<int> slots, long gold, out MailLetter? letter)
    {
        letter = null;
        var name = sender.Sheet.Name;
        var inventory = sender.Sheet.Inventory;

        subject = MailRules.Clean(subject, false);
        text = MailRules.Clean(text, true);

        if (subject.Length == 0)
            return MailResult.Subject;
        if (subject.Length > MailConfig.SubjectMax || text.Length > MailConfig.TextMax)
            return MailResult.TooLong;

        long now = Now();
        // Postage depends only on the number of slots asked for, so it is known before the lock
        // and before any check.
        long postage = MailConfig.Postage(slots?.Count ?? 0);

        // Адресат ищется среди известных имён, а не только среди тех, кто в сети.
        MailLetter? sent;
        lock (_gate)
        {
            // Both lookups use Key, so "Bob " and "bob" are the same character.
            if (!_names.TryGetValue(MailRules.Key(to), out var target))
                return MailResult.NoRecipient;

            string fromKey = MailRules.Key(name);
            if (MailRules.Key(to) == fromKey)
                return MailResult.Self;

            if (!MailConfig.CrossKingdom && target.Kingdom != sender.Sheet.Kingdom)
                return MailResult.CrossKingdom;

            // Only checks the inventory here. Nothing is taken until every other check below has
            // passed.
            var check = MailRules.CheckAttachment(inventory, slots, gold, postage, out var owners);
            if (check != MailResult.Ok)
                return check;

            // Rate is checked but only recorded after a successful send, so rejected attempts do
            // not use up the limit.
            if (RateExceeded(fromKey, now))
                return MailResult.Rate;

            string toKey = MailRules.Key(to);
            // BoxCount skips system letters, so returns and system mail never make a box count as
            // full.
            if (BoxCount(toKey) >= MailConfig.BoxMax)
                return MailResult.BoxFull;

            // Gold is spent before the items are taken. If it fails, the inventory is left
            // untouched.
            if (!inventory.TrySpendGold(postage + gold))
                return MailResult.NoGold;

            sent = new MailLetter
            {
                Id = _nextId++,
                ToKey = toKey, To = target.Name,
                From = name, FromKey = fromKey,
                Subject = subject, Text = text,
                Gold = gold,
                Items = MailRules.TakeFromBag(inventory, owners),
                Sent = now, Expires = now + MailConfig.ExpireSeconds,
            };
            // Player letters are not marked dirty here. MailHandler returns the id as an urgent
            // outcome for saving.
            Add(sent);
            Remember(fromKey, now);
            letter = sent.Copy();
        }

        // Called outside the lock, because Notify calls Unread, which takes the lock again. The
        // sender key is passed so a blocked sender stays silent.
        Notify(sent.ToKey, sent.FromKey);
        return MailResult.Ok;
    }

    /// <summary>Письмо от системы. Платы не берёт.</summary>
    public MailLetter? SendSystem(string toName, string subject, string text,
        IEnumerable<StackSave>? items = null, long gold = 0)
    {
        MailLetter letter;
        lock (_gate)
        {
            // Неизвестному имени письмо не шлётся; если адресата нет в сети - письмо ждёт в ящике.
            if (!_names.TryGetValue(MailRules.Key(toName), out var target))
                return null;

            letter = AddSystem(target.Name, subject, text, items, gold, false);
        }

        // Only the key is passed, so a system letter always lights the badge.
        Notify(letter.ToKey);
        return letter.Copy();
    }

    /// <summary>Системное письмо. Зовётся под замком.</summary>
    private MailLetter AddSystem(string toName, string subject, string text,
        IEnumerable<StackSave>? items, long gold, bool returned)
    {
        long now = Now();
        // FromKey is empty, so IsHidden and the return path treat this letter as having no player
        // sender.
        var letter = new MailLetter
        {
            Id = _nextId++,
            ToKey = MailRules.Key(toName), To = toName,
            From = "MAIL_SENDER_POSTOFFICE", FromKey = "",
            System = true, Returned = returned,
            Subject = subject ?? "", Text = text ?? "",
            Gold = Math.Max(0, gold),
            Items = [.. items ?? []],
            Sent = now, Expires = now + MailConfig.ExpireSeconds,
        };
        Add(letter);
        _dirty.Add(letter.Id);
        return letter;
    }

    /// <summary>Копии выбранных писем. Отсутствующие идентификаторы отдаёт отдельно,
    /// чтобы вызывающий стёр их из сохранения.</summary>
    public (List<MailLetter> Found, List<long> Missing) Snapshot(IEnumerable<long> ids)
    {
        var found = new List<MailLetter>();
        var missing = new List<long>();
        lock (_gate)
            foreach (long id in ids.Distinct())
                if (_letters.TryGetValue(id, out var letter)) found.Add(letter.Copy());
                else missing.Add(id);
        return (found, missing);
    }

    /// <summary>Что изменилось с прошлого сохранения.</summary>
    public (List<MailLetter> Letters, List<long> Missing, List<long> Taken) TakeChanges()
    {
        List<long> snapshot;
        lock (_gate)
        {
            // Copy and clear under one lock, so ids marked after this go into the next batch. Pass
            // Taken back to Requeue if the write fails.
            snapshot = [.. _dirty];
            _dirty.Clear();
        }

        var (letters, missing) = Snapshot(snapshot);
        return (letters, missing, snapshot);
    }

    /// <summary>
    /// Возвращает в очередь письма, не записанные из-за ошибки диска. Снимок каждый раз новый, поэтому
    /// ничто не вернуло бы их в файл, пока они не изменятся снова, и ящик разошёлся бы с памятью навсегда.
    /// </summary>
    public void Requeue(IEnumerable<long> ids)
    {
        lock (_gate)
            foreach (long id in ids)
                _dirty.Add(id);
    }

    /// <summary>Восстанавливает ящики и имена.</summary>
    public void Restore(IEnumerable<MailLetter> letters, IEnumerable<(string Name, KingdomId Kingdom)> names)
    {
        lock (_gate)
        {
            _letters.Clear();
            _byRecipient.Clear();
            _names.Clear();
            foreach (var (name, kingdom) in names)
                _names[MailRules.Key(name)] = (name, kingdom);

            foreach (var letter in letters)
            {
                // ToKey is rebuilt from To, so keys saved under another normalisation still match.
                letter.ToKey = MailRules.Key(letter.To);
                Add(letter);
                // Ids continue after the highest restored id. Restoring letters 3 and 9 makes the
                // next id 10.
                _nextId = Math.Max(_nextId, letter.Id + 1);
            }
        }
    }

    /// <summary>Все письма по порядку номеров.</summary>
    public List<MailLetter> All()
    {
        lock (_gate)
            return [.. _letters.Values.Select(l => l.Copy()).OrderBy(l => l.Id)];
    }


    /// <summary>Заголовки ящика, свежие - первыми. Просроченные письма заодно вычищаются.</summary>
    public List<MailHeader> List(string name, ICollection<string>? blocked = null)
    {
        string key = MailRules.Key(name);
        var arrived = new List<string>();
        List<MailHeader> result;
        lock (_gate)
        {
            // Expiry can create return letters for other players. Their keys are collected and
            // notified after the lock is released.
            ExpireBox(key, Now(), arrived);
            result = Box(key)
                .Where(l => !IsHidden(l, blocked))
                .Select(l => l.ToHeader())
                .OrderByDescending(h => h.Sent)   // свежее - выше
                .ThenByDescending(h => h.Id)      // одной секунды может хватить на пачку писем
                .ToList();
        }
        foreach (var who in arrived.Distinct())
            Notify(who);
        return result;
    }

    /// <summary>Сколько непрочитанного в ящике. Заблокированное не считается: иначе щелчок флажка
    /// зажигал бы значок у того, кого только что скрыли.</summary>
    public int Unread(string name, ICollection<string>? blocked = null)
    {
        lock (_gate)
            return Box(MailRules.Key(name)).Count(l => !l.Read && !IsHidden(l, blocked));
    }

    /// <summary>
    /// Скрыто ли письмо от заблокированного отправителя. Список блокировок читается под его собственным замком.
    /// </summary>
    private static bool IsHidden(MailLetter letter, ICollection<string>? blocked)
    {
        if (blocked is null || letter.System || letter.FromKey.Length == 0)
            return false;
        // Locks the block list itself, because it belongs to the player and can change on another
        // thread.
        lock (blocked)
            return blocked.Contains(letter.FromKey);
    }

    /// <summary>Читает письмо и помечает его прочитанным.</summary>
    public MailResult Read(string name, long id, out MailLetter? letter)
    {
        letter = null;
        lock (_gate)
        {
            var result = Find(name, id, out var found);
            if (result != MailResult.Ok)
                return result;
            // Only set when it changes. The outcome from Read is not urgent anyway.
            if (!found!.Read)
                found.Read = true;
            letter = found.Copy();
            return MailResult.Ok;
        }
    }

    /// <summary>Забирает вложения; то, чему нет места, остаётся в письме.</summary>
    public MailResult Take(ServerPlayer player, long id, out MailLetter? letter)
    {
        letter = null;
        lock (_gate)
        {
            var result = Find(player.Sheet.Name, id, out var found);
            if (result != MailResult.Ok)
                return result;

            // Partial and NoRoom still mark the letter read and return a copy. Only NotFound or
            // Expired stop earlier.
            result = MailRules.Receive(player.Sheet.Inventory, found!);
            found!.Read = true;
            letter = found.Copy();
            return result;
        }
    }

    /// <summary>Удаляет письмо. Если с ним ушли вложения - без <paramref name="force"/> не даёт: владелец должен подтвердить, что готов их потерять</summary>
    public MailResult Delete(string name, long id, bool force)
    {
        lock (_gate)
        {
            var result = Find(name, id, out var found);
            if (result != MailResult.Ok)
                return result;
            if (found!.HasAttachment && !force)
                return MailResult.HasAttachment;

            Remove(found);
            return MailResult.Ok;
        }
    }

    /// <summary>
    /// Вычищает просроченные письма. Без этого ящик копился бы вечно, а файл почты рос бы без конца.
    /// Письмо игрока, вложения которого так и не забрали, возвращается отправителю: он заплатил за посылку.
    /// </summary>
    public int Maintain()
    {
        var arrived = new List<string>();
        int count;
        lock (_gate)
        {
            long now = Now();
            // Compares with <= in the same way as Find, so a letter expires in the same second it
            // stops being readable.
            List<MailLetter> expired = [.. _letters.Values.Where(l => l.Expires <= now)];
            foreach (var letter in expired)
                ExpireOne(letter, arrived);
            count = expired.Count;
        }
        foreach (var who in arrived.Distinct())
            Notify(who);
        return count;
    }

    /// <summary>Вычищает просроченные письма одного ящика.</summary>
    private void ExpireBox(string key, long now, List<string> arrived)
    {
        foreach (var letter in Box(key).Where(l => l.Expires <= now).ToList())
            ExpireOne(letter, arrived);
    }

    /// <summary>
    /// Стирает истекшее письмо и, если в нём остались вложения, возвращает их отправителю.
    /// </summary>
    private void ExpireOne(MailLetter letter, List<string> arrived)
    {
        Remove(letter);
        _dirty.Add(letter.Id);

        // Возврат - системное письмо без платы и только один раз: вернувшееся письмо второй раз не возвращается.
        if (letter.HasAttachment && !letter.Returned && !letter.System && _names.TryGetValue(letter.FromKey, out var sender))
        {
            // Subject and text are key|value pairs for the client. The original To is kept, not
            // the sender.
            var back = AddSystem(sender.Name, "MAIL_RETURN_SUBJECT|" + letter.Subject,
                "MAIL_RETURN_TEXT|" + letter.To, letter.Items, letter.Gold, true);
            arrived.Add(back.ToKey);
        }
    }

    // ---- внутреннее, под замком ----

    private IEnumerable<MailLetter> Box(string key) =>
        _byRecipient.TryGetValue(key, out var ids)
            ? ids.Select(id => _letters[id]).ToList()       // копируем: вызывающие удаляют по ходу
            : [];

    private int BoxCount(string key) => Box(key).Count(l => !l.System);

    private MailResult Find(string name, long id, out MailLetter? letter)
    {
        letter = null;
        // A letter in someone else's box looks exactly like a missing one.
        if (!_letters.TryGetValue(id, out var found) || found.ToKey != MailRules.Key(name))
            return MailResult.NotFound;
        if (found.Expires <= Now())
            return MailResult.Expired;

        letter = found;
        return MailResult.Ok;
    }

    private void Add(MailLetter letter)
    {
        _letters[letter.Id] = letter;
        if (!_byRecipient.TryGetValue(letter.ToKey, out var box))
            _byRecipient[letter.ToKey] = box = [];
        box.Add(letter.Id);
    }

    private void Remove(MailLetter letter)
    {
        _letters.Remove(letter.Id);
        if (_byRecipient.TryGetValue(letter.ToKey, out var box))
        {
            box.Remove(letter.Id);
            if (box.Count == 0)
                _byRecipient.Remove(letter.ToKey);
        }
    }

    private bool RateExceeded(string senderKey, long now)
    {
        if (!_recent.TryGetValue(senderKey, out var queue))
            return false;
        // A 60-second sliding window. With entries at 0 and 30, at now=60 only the entry from 30
        // is still counted.
        while (queue.Count > 0 && now - queue.Peek() >= 60)
            queue.Dequeue();
        return queue.Count >= MailConfig.RatePerMinute;
    }

    private void Remember(string senderKey, long now)
    {
        if (!_recent.TryGetValue(senderKey, out var queue))
            _recent[senderKey] = queue = new Queue<long>();
        queue.Enqueue(now);
    }

    /// <summary>
    /// Сообщает адресату, если он сейчас в игре, о новом письме.
    /// Письмо от заблокированного отправителя значка не зажигает: тихое - значит тихое.
    /// </summary>
    private void Notify(string key, string fromKey = "")
    {
        var players = Online?.Invoke();
        if (players is null)
            return;
        foreach (var player in players)
        {
            // Compares normalised names, so every online session with that character is notified.
            if (MailRules.Key(player.Sheet.Name) != key)
                continue;
            if (fromKey.Length > 0)
                lock (player.Blocked)
                    if (player.Blocked.Contains(fromKey))
                        continue;
            // Unread takes the lock again, so Notify must never be called while the lock is held.
            player.Send(new MailNoticeMsg { Unread = Unread(key, player.Blocked), Arrived = true });
        }
    }
}
