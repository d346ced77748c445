/*
 * Server messages for war objectives. One is the full list of objective views for a war Id and the
 * receiver's side; the other is a single war event notice.
 */
namespace Obverio.Shared;

public sealed class WarObjectiveView
{
    public int Id { get; set; }
    public WarObjectiveType Type { get; set; }
    public int Side { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public int Points { get; set; }
    public bool Carried { get; set; }
    /// <summary>
    /// Active starts true, so a view built without setting it reads as active.
    /// </summary>
    public bool Active { get; set; } = true;
}

public sealed class WarObjectivesMsg : ServerMsg
{
    /// <summary>
    /// Id is a long, the same type WarNoticeMsg.Id uses to tie a notice to its war.
    /// </summary>
    public long Id { get; set; }
    public int OwnSide { get; set; }
    public List<WarObjectiveView> Items { get; set; } = new();
}

// One event of a running war (flag, target, round, spectator); Own = it concerns the receiver's side.
public sealed class WarNoticeMsg : ServerMsg
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Value { get; set; }
    public bool Own { get; set; }
}
