using Godot;

/// <summary>Ein Koenigreich: Name, Farbe, Karte und Beschreibung.</summary>
public record KingdomInfo(KingdomId Id, string NameKey, Color Color, string MapPath, string DescriptionKey);
