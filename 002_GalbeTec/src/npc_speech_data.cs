/*
 * Loads NPC sayings and their timing values from npc_speech.json once and caches the result, then
 * filters them per NPC kind. If the read yields null, an empty list with default timings is used.
 */
using System.Collections.Generic;

// Aussprüche der NPC, aus npc_speech.json; fehlt die Datei, bleibt die Liste leer.
public sealed class NpcSpeechFile
{
    public List<NpcSaying> Sayings { get; set; } = new List<NpcSaying>();

    public float MinSeconds { get; set; } = 10f;

    public float MaxSeconds { get; set; } = 20f;

    public float ShowSeconds { get; set; } = 5f;

    public float Range { get; set; } = 14f;
}

public sealed class NpcSaying
{
    public string Id { get; set; } = "";

    public string Npc { get; set; } = "";

    public bool Active { get; set; } = true;

    public string TextDe { get; set; } = "";

    public string TextKey { get; set; } = "";

    public string Resolve()
    {
        if (TextKey.Length > 0)
        {
            string translated = TKeys.Tr(TextKey);
            // A key counts only if its translation is non-empty and differs from the key itself.
            // Otherwise the German text is returned.
            if (translated.Length > 0 && translated != TextKey)
            {
                return translated;
            }
        }
        return TextDe;
    }
}

public static class NpcSpeechDatabase
{
    private static NpcSpeechFile _file;

    public static NpcSpeechFile File =>
        _file ?? (_file = DataFiles.Read<NpcSpeechFile>("npc_speech.json") ?? new NpcSpeechFile());

    /// Die aktiven Aussprüche eines NPC nach Art-Adresse (nicht nach Namensschild).
    public static IReadOnlyList<NpcSaying> For(NpcKind kind)
    {
        // Sayings are matched on the NPC's database Id. A kind with no entry or an empty Id gets
        // an empty list.
        string niche = NpcDatabase.For(kind)?.Id;
        var result = new List<NpcSaying>();
        if (niche != null && niche.Length > 0)
        {
            foreach (NpcSaying saying in File.Sayings)
            {
                // Inactive sayings are skipped, as are those with neither a key nor a text.
                if (saying.Active && saying.Npc == niche &&
                    (saying.TextKey.Length > 0 || saying.TextDe.Length > 0))
                {
                    result.Add(saying);
                }
            }
        }
        return result;
    }
}
