/// <summary>
/// Sprite kinds, cross or billboard; Cross is the default zero value.
/// </summary>
public enum SpriteKind
{
    Cross,
    Billboard
}
