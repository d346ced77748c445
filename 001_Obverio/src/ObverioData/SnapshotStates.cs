namespace ObverioData;

// One other player as a snapshot shows them.
public sealed class PlayerState
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ClassId Class { get; set; }
    public int Level { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public bool Dead { get; set; }
    // The look (PlayerLook.Fill): item ids, mount and monster; null = nothing shown.
    public string? Weapon { get; set; }
    public string? Armor { get; set; }
    public string? Mount { get; set; }
    public string? Transform { get; set; }
    public bool Duel { get; set; }
    public int War { get; set; }   // relation to the receiver: 0 none, 1 same side, 2 opponent
    public string? Guild { get; set; }
    public string? Prestige { get; set; }
    public string? Rank { get; set; }
}

// A pile on the ground; Item null = gold.
public sealed class LootState
{
    public int Id { get; set; }
    public string? Item { get; set; }
    public int Count { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public List<string>? Bonuses { get; set; }   // BonusSave text, null = none
    public int Plus { get; set; }
    /// <summary>
    /// Owner is set only while the pile is reserved; OwnerLeft is the reservation time left.
    /// </summary>
    public string? Owner { get; set; }
    public float OwnerLeft { get; set; }
}

public sealed class VeinState
{
    public int Id { get; set; }
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
}

public sealed class CometState
{
    public int Id { get; set; }
    public string Kind { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public int Hp { get; set; }
    public float? Age { get; set; }   // only while it rises, otherwise null
}
