/*
 * Holds the staff chat command help as data: a record of usage, description, allowed roles and
 * example for one command, and a static list of those records built once when the class is first
 * used. The texts are German, as the players see them.
 */
using System.Collections.Generic;

namespace Obverio.Shared;

/// <summary>
/// One staff chat command, for the Admin chat's /help.
/// </summary>
public sealed record StaffCommandInfo(string Usage, string Description, string Who, string Example);

/// <summary>
/// The staff chat commands. GM and Admin see the
/// same list.
/// </summary>
public static class StaffCommandList
{
    /// <summary>
    /// Five entries; the two /port entries share a prefix and differ only by argument, a map name
    /// or a player name, and the player form applies only when the name matches no map. The list is
    /// text only and dispatches nothing.
    /// </summary>
    public static IReadOnlyList<StaffCommandInfo> All { get; } = new List<StaffCommandInfo>
    {
        new("/item Nr [Anzahl] [+Stufe]", "Legt einen Gegenstand in den eigenen Beutel. Statt der Nummer geht auch die Id. Die Nummer steht im Admintool bei den Gegenständen. Wird ins Protokoll geschrieben.", "GM, Admin", "/item 585 1"),
        new("/gm Text", "Nachricht an alle Spieler in allen Reichen (gelb). Nur GM und Admin dürfen so schreiben.", "GM, Admin", "/gm Der Server startet in 5 Minuten neu"),
        new("/king Text", "Große Ansage oben am Bildschirm für alle. Spieler brauchen dafür den Gegenstand Königs-Chat (ein Stück je Nachricht), Admins und GMs nicht.", "GM, Admin (Spieler mit Gegenstand)", "/king Willkommen auf Obverio"),
        new("/port Kartenname", "Teleportiert den GM auf die genannte Karte (Name in einer der 18 Sprachen oder Nummer, Groß/Klein egal, eindeutiger Anfang reicht). Landet am Startplatz der Karte. Nicht in Gildenkrieg-Karten, nicht als Toter, auf Reise, im Duell oder Krieg. Karten eines anderen Reichs (Karte 1, 2, Gildenland) gehen nicht. Wird ins Protokoll geschrieben.", "GM, Admin", "/port goldtal"),
        new("/port Spielername", "Teleportiert den GM direkt zu einem online Spieler (voller Name, auch auf eine andere Karte), an dessen Ort. Gilt nur, wenn der Name keine Karte ist. Nicht zu Spielern in Gildenkrieg-Karten oder in einem anderen Reich auf Karte 1, 2, Gildenland. Ein Spieler auf anderem Kanal: der GM landet auf seinem eigenen Kanal und bekommt im Chat \"Der Spieler ist auf Kanal X.\". Wird ins Protokoll geschrieben.", "GM, Admin", "/port Anna"),
    };
}
