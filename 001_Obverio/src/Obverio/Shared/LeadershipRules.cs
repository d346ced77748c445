namespace Obverio.Shared;

/// <summary>Stat bonuses a party member receives through leadership.</summary>
public readonly record struct LeadershipBonus(float Attack, float MaxHp, float AttackSpeed, float Defense, float SkillSeconds, float HealChance)
{
    public static readonly LeadershipBonus None = default;

    /// <summary>
    /// Compares all six fields with default, so any non-zero field, even a negative one, makes this
    /// false.
    /// </summary>
    public bool IsNone => this == None;

    /// <summary>
    /// Adds onto the existing field rather than replacing it; an unrecognised stat name returns the
    /// bonus unchanged, so a role with such a stat grants nothing.
    /// </summary>
    public LeadershipBonus With(string stat, float value) => stat switch
    {
        "attack" => this with { Attack = Attack + value },
        "maxHp" => this with { MaxHp = MaxHp + value },
        "attackSpeed" => this with { AttackSpeed = AttackSpeed + value },
        "defense" => this with { Defense = Defense + value },
        "skillSeconds" => this with { SkillSeconds = SkillSeconds + value },
        "healChance" => this with { HealChance = HealChance + value },
        _ => this,
    };

    /// <summary>
    /// Rounds halves away from zero: 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    public int AttackInt => (int)MathF.Round(Attack, MidpointRounding.AwayFromZero);

    public int MaxHpInt => (int)MathF.Round(MaxHp, MidpointRounding.AwayFromZero);
}

public readonly record struct LeadershipMember(string Id, bool InRange, bool HasBranch);

/// <summary>Outcome of <see cref="LeadershipRules.Read"/>, carrying the fields the reply packet needs.</summary>
public readonly record struct LeadReadOutcome(LeadReadResult Result, int Left = 0, long WaitSeconds = 0);

/// <summary>Pure leadership rules: assigning roles, and the amounts actually handed out.</summary>
public static class LeadershipRules
{
    /// <summary>Validates a role request and, on success, stores it in <paramref name="roles"/> (member -> role id) not yet pruned.</summary>
    public static LeadAssignResult Assign(IDictionary<string, string> roles, int leaderRank, string leaderId,
        string memberId, string roleId, bool memberHasBranch)
    {
        // The order of these checks decides which result code the client sees when several apply.
        if (string.IsNullOrEmpty(memberId))
            return LeadAssignResult.NotMember;
        if (memberId == leaderId)
            return LeadAssignResult.Self;

        // An empty role id means removal; removing a member who holds no role reports NotMember.
        if (string.IsNullOrEmpty(roleId))
            return roles.Remove(memberId) ? LeadAssignResult.Removed : LeadAssignResult.NotMember;

        if (Leadership.Role(roleId) == null)
            return LeadAssignResult.UnknownRole;
        if (!Leadership.Unlocked(roleId, leaderRank))
            return LeadAssignResult.Locked;
        if (!memberHasBranch)
            return LeadAssignResult.NoBranch;

        // The member being assigned is excluded, so re-assigning a role they already hold does not
        // count against them. Example: limit 1, member already holds it, holders is 0, result Ok.
        int holders = roles.Count(pair => pair.Key != memberId && pair.Value == roleId);
        if (holders >= Leadership.MaxHolders(roleId, leaderRank))
            return LeadAssignResult.Taken;

        // Keyed by member, so this replaces any earlier role; a member holds at most one.
        roles[memberId] = roleId;
        return LeadAssignResult.Ok;
    }

    /// <summary>Drops entries for members no longer in the party.</summary>
    public static void Prune(IDictionary<string, string> roles, IEnumerable<string> memberIds)
    {
        var keep = new HashSet<string>(memberIds);
        // Keys are copied with ToList first so removing entries does not change the collection
        // being enumerated.
        foreach (var id in roles.Keys.Where(id => !keep.Contains(id)).ToList())
            roles.Remove(id);
    }

    /// <summary>
    /// What each member gets. Members in range with a branch receive their role's value, up to the role's
    /// holder limit; the leader receives a percentage of every value handed out.
    /// </summary>
    public static Dictionary<string, LeadershipBonus> Compute(int leaderRank, string leaderId,
        IReadOnlyDictionary<string, string> roles, IEnumerable<LeadershipMember> members)
    {
        var result = new Dictionary<string, LeadershipBonus>();
        // ToDictionary throws if two members share an id.
        var byId = members.ToDictionary(m => m.Id);
        var kept = new Dictionary<string, int>();          // role -> already paid for

        var leaderGift = LeadershipBonus.None;
        float share = Leadership.LeaderSharePercent(leaderRank) / 100f;

        // The holder limit is applied in the enumeration order of roles, so which holders are paid
        // when more than the limit hold a role depends on that order.
        foreach (var (memberId, roleId) in roles)
        {
            // The leader never receives a role value directly, only the share below.
            if (memberId == leaderId) continue;
            if (!byId.TryGetValue(memberId, out var member) || !member.InRange || !member.HasBranch)
                continue;

            var role = Leadership.Role(roleId);
            float value = Leadership.Value(roleId, leaderRank);
            if (role == null || value <= 0)
                continue;

            kept.TryGetValue(roleId, out int used);
            if (used >= Leadership.MaxHolders(roleId, leaderRank))
                continue;
            kept[roleId] = used + 1;

            result[memberId] = result.GetValueOrDefault(memberId).With(role.Stat, value);
            // Example: value 10 with a 20 percent share adds 2 to the leader's same stat for each
            // member paid.
            leaderGift = leaderGift.With(role.Stat, value * share);
        }

        // The leader gets an entry only when at least one member was paid.
        if (!leaderGift.IsNone && leaderId != null)
            result[leaderId] = Add(result.GetValueOrDefault(leaderId), leaderGift);
        return result;
    }

    private static LeadershipBonus Add(LeadershipBonus a, LeadershipBonus b) => new(
        a.Attack + b.Attack, a.MaxHp + b.MaxHp, a.AttackSpeed + b.AttackSpeed,
        a.Defense + b.Defense, a.SkillSeconds + b.SkillSeconds, a.HealChance + b.HealChance);

    /// <summary>
    /// The mage's life drain: a chance to restore a small fraction of the damage just dealt.
    /// </summary>
    public static int HealOnHit(int damage, float healChance, IRandom rng)
    {
        if (healChance <= 0 || damage <= 0 || rng.Next() * 100f >= healChance)
            return 0;
        // At least 1 point is restored whenever the roll succeeds, however small the damage.
        return Math.Max(1, (int)MathF.Round(damage * Leadership.HealShare / 100f));
    }

    /// <summary>
    /// Spends one training book. Without a branch the book is lost and nothing else happens; otherwise the
    /// experience is spent and the next read is scheduled before the success roll. Only a successful roll
    /// counts towards the next rank.
    /// </summary>
    public static LeadReadOutcome Read(LeadershipBook book, CharacterStats stats, Inventory inventory,
        int index, string branch, long now, IRandom rng)
    {
        // An index outside 0..179 gives no stack and is reported as NotBook.
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var training = Leadership.BookFor(stack?.ItemId);
        if (training == null)
            return new LeadReadOutcome(LeadReadResult.NotBook);
        if (book.Rank >= Leadership.MaxRank)
            return new LeadReadOutcome(LeadReadResult.MaxRank);

        var expected = Leadership.TrainingFor(book.Rank);
        if (expected == null || expected.Item != training.Item)
            return new LeadReadOutcome(LeadReadResult.WrongBook);
        // Reports the remaining wait in seconds.
        if (now < book.NextRead)
            return new LeadReadOutcome(LeadReadResult.Waiting, WaitSeconds: book.NextRead - now);
        if (stats.Exp < expected.ExpCost)
            return new LeadReadOutcome(LeadReadResult.NoExp);

        // Checks above leave the book in the inventory; from here on it is consumed whatever
        // happens.
        inventory.RemoveOne(index);
        if (string.IsNullOrEmpty(branch))
            return new LeadReadOutcome(LeadReadResult.Failed);

        // Experience and the wait are applied before the success roll, so a failed roll still
        // costs both.
        stats.SpendExp(expected.ExpCost);
        // Wait in hours lies from the minimum upwards; a maximum below the minimum gives exactly
        // the minimum. Multiplied by 3600 to get seconds.
        float wait = expected.WaitMinHours + rng.Next() * Math.Max(0, expected.WaitMaxHours - expected.WaitMinHours);
        book.SetNextRead(now + (long)(wait * 3600));

        if (rng.Next() * 100f >= expected.Chance)
            return new LeadReadOutcome(LeadReadResult.Failed);

        int needed = Leadership.BooksNeeded(book.Rank);
        int done = book.Done + 1;
        if (done < needed)
        {
            book.SetDone(done);
            return new LeadReadOutcome(LeadReadResult.Progress, Left: needed - done);
        }
        // Advances the rank and resets the count of successful reads to zero.
        book.Set(book.Rank + 1, 0, -1);
        return new LeadReadOutcome(LeadReadResult.Advanced);
    }

    /// <summary>Protocol code for a reading result.</summary>
    public static string Code(LeadReadResult result) => result switch
    {
        LeadReadResult.Advanced => "lead_advanced",
        LeadReadResult.Progress => "lead_progress",
        LeadReadResult.Failed => "lead_failed",
        LeadReadResult.WrongBook => "lead_wrong_book",
        LeadReadResult.MaxRank => "lead_max_rank",
        LeadReadResult.Waiting => "lead_waiting",
        LeadReadResult.NoExp => "lead_no_exp",
        _ => "lead_not_book",
    };

    /// <summary>Protocol code for an assignment result.</summary>
    public static string Code(LeadAssignResult result) => result switch
    {
        LeadAssignResult.Ok => "lead_role_set",
        LeadAssignResult.Removed => "lead_role_removed",
        LeadAssignResult.NotLeader => "party_leader_only",
        LeadAssignResult.Self => "lead_role_self",
        LeadAssignResult.UnknownRole => "lead_role_unknown",
        LeadAssignResult.Locked => "lead_role_locked",
        LeadAssignResult.Taken => "lead_role_taken",
        LeadAssignResult.NoBranch => "lead_role_no_branch",
        _ => "lead_role_not_member",
    };
}
