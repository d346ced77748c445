/*
 * Turns item-link messages into BBCode lines whose url tag carries only a running number, and
 * resolves a clicked number back to its stored link. Line and Clicked share Links and _first: the
 * list keeps only the newest Keep links, and _first is the running number of its first entry.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// Item-Links im Chat: die Zeile trägt nur die Zahl, der Gegenstand steckt im Link daneben — Vergleich
/// steht vollständig und mehrfach im selben Chat zur Verfügung (Leitlinie "Item-Links").
/// </summary>
public static class ChatItemLinks
{
    private const int Keep = 100;
    private const string Prefix = "item:";
    private static readonly List<ItemLink> Links = new List<ItemLink>();
    private static int _first;

    public static string Line(ChatMessage message)
    {
        // Numbers only ever rise. After 105 links, _first is 5 and the list holds numbers 5 to
        // 104.
        int index = _first + Links.Count;
        Links.Add(message.Link);
        if (Links.Count > Keep)
        {
            Links.RemoveAt(0);
            _first++;
        }
        string name = Name(message.Link).Replace("[", "[lb]");
        return $"{ChatStyle.Who(message)} {TKeys.Tr("LINK_SHOWS")} [url={Prefix}{index}][color=#ffcf5a][lb]{name}][/color][/url]";
    }

    public static string Preview(ChatMessage message) =>
        $"{ChatStyle.Tag(message.Channel)}{message.Sender} {TKeys.Tr("LINK_SHOWS")} [{Name(message.Link)}]";

    public static void Clicked(Variant meta, Node host)
    {
        string text = meta.AsString();
        if (!text.StartsWith(Prefix) || !int.TryParse(text.Substring(Prefix.Length), out int index))
        {
            return;
        }
        // A number older than _first, such as 3 in that case, maps below zero and is ignored, as
        // is anything past the end.
        int local = index - _first;
        if (local < 0 || local >= Links.Count)
        {
            return;
        }
        ItemInspectWindow.Open(host, Links[local]);
    }

    private static string Name(ItemLink link)
    {
        string name = TKeys.Tr(ItemDatabase.Get(link.ItemId)?.NameKey ?? link.ItemId);
        return link.Plus > 0 ? $"{name} +{link.Plus}" : name;
    }
}
