/// <summary>
/// String tags for map object types; being const, they can serve as switch case labels.
/// </summary>
public static class MapObjectType
{
    public const string Prop = "prop";
    public const string Rock = "rock";
    public const string Npc = "npc";
    public const string Spawner = "spawner";
    public const string Marker = "marker";
}
