/*
 * In debug builds, reads OBVERIO_SHOWMAIL and, 0.8 seconds later, either runs a scripted mail
 * round that only logs its results or fills the static MailClient state with sample letters and
 * opens the matching windows. RunIfRequested chooses the mode, Sample builds the header list, and
 * Play calls MailClient in the order Open, Read, Take, Send. Every path works on the shared
 * GameSession.Inventory and MailClient statics, so the demo changes the real session inventory and
 * mailbox state.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// Demo der Post im Debug-Build: füllt das Postfach mit Beispielbriefen
/// oder spielt eine Runde durch, je nach Wert von OBVERIO_SHOWMAIL.
/// </summary>
public static class MailDemo
{
    /// <summary>
    /// Does nothing unless OBVERIO_SHOWMAIL has a value. "play" runs the scripted pass, "write"
    /// opens a filled-in draft, "read" opens the first letter, "full" fills the box to 60, and any
    /// other value shows six letters.
    /// </summary>
    public static void RunIfRequested(Node host, PostWindow post, PostReadWindow read, PostComposeWindow compose)
    {
        // In release builds the variable is never read, so mode stays null and the method returns
        // at once.
        string mode = OS.IsDebugBuild() ? DebugEnv.Get("OBVERIO_SHOWMAIL") : null;
        if (string.IsNullOrEmpty(mode))
        {
            return;
        }
        // The timer callback captures mode, so the chosen branch is decided when the timer fires,
        // not when this method is called.
        host.GetTree().CreateTimer(0.8).Timeout += () =>
        {
            if (mode == "play")
            {
                Play(host);
                return;
            }

            // Nur für die Demo: etwas zum Verschicken haben.
            if (mode == "write")
            {
                // Write mode puts real stock into the session bag (5 potions, 3 swords, 5000 gold)
                // so that the draft has something to attach.
                Inventory bag = GameSession.Inventory;
                bag.Add("potion_hp", 5);
                bag.AddExact("sword_plain", 3);
                bag.AddGold(5000);
                MailClient.Demo = true;

                compose.Open("Anna", "Re: Hallo");
                // Both attachments are toggled by whatever Find returns for each item id.
                int drink = bag.Find("potion_hp");
                int sword = bag.Find("sword_plain");
                MailClient.ToggleAttachment(drink);
                MailClient.ToggleAttachment(sword);
                MailClient.DraftGold = 250;
                // Leaves the open draft showing the no-recipient message.
                MailClient.Report(TKeys.Tr("MAIL_ERR_NO_RECIPIENT"));
                return;
            }

            MailClient.Demo = true;
            // BoxMax is 60, the same count "full" asks Sample for, so that mode shows a box at its
            // limit.
            MailListMsg list = new MailListMsg
            {
                Letters = Sample(mode == "full" ? 60 : 6),
                BoxMax = 60,
                SubjectMax = 40,
                TextMax = 500,
                MaxItems = 5,
                PostageGold = 50,
                PostagePerItem = 20,
                Attachments = true,
            };
            MailClient.OnList(list);
            post.Show();
            MailClient.IsOpen = true;

            if (mode == "read")
            {
                // This depends on OnList leaving at least one letter in MailClient.Letters.
                MailHeader first = MailClient.Letters[0];
                read.Open(first);
                // The body copies Gold and Items from the header, so the reader shows the same
                // attachments as the list.
                MailClient.OnBody(new MailBodyMsg
                {
                    Id = first.Id,
                    Gold = first.Gold,
                    Items = first.Items,
                    Text = "Hallo!\n\nHier ist der versprochene Anhang für dich. Viel Erfolg bei der Jagd.\n\nGruß, Anna",
                });
            }

            if (mode == "full")
            {
                MailClient.Report(TKeys.Tr("MAIL_ERR_BOX_FULL"));
            }
        };
    }

    private static List<MailHeader> Sample(int count)
    {
        // Sent and Expires are offsets from now written in seconds, for example now + 29 * 24 *
        // 3600 is 29 days ahead.
        long now = MailUi.Now();
        var result = new List<MailHeader>
        {
            new MailHeader { Id = 1, From = "Anna", Subject = "Dein Anteil", Gold = 1500,
                Sent = now - 3600, Expires = now + 29 * 24 * 3600,
                Items = { new StackSave { ItemId = "potion_hp", Count = 5 }, new StackSave { ItemId = "sword_plain", Count = 1, Plus = 4 } } },
            new MailHeader { Id = 2, From = "Bernd", Subject = "Treffen am Marktplatz?", Sent = now - 7200, Expires = now + 28 * 24 * 3600 },
            new MailHeader { Id = 3, From = "Postamt", System = true, Returned = true,
                Subject = "MAIL_RETURN_SUBJECT|Alte Rüstung", Gold = 700,
                Sent = now - 24 * 3600, Expires = now + 25 * 24 * 3600, Read = true },
            new MailHeader { Id = 4, From = "MAIL_SENDER_POSTOFFICE", System = true,
                Subject = "MAIL_WELCOME_SUBJECT", Sent = now - 3 * 24 * 3600, Expires = now + 3 * 24 * 3600, Read = true },
            new MailHeader { Id = 5, From = "Clara", Subject = "Danke für die Hilfe gestern",
                Sent = now - 5 * 24 * 3600, Expires = now + 20 * 24 * 3600, Read = true },
            new MailHeader { Id = 6, From = "Dino", Subject = "Verkaufe Dolche günstig", Sent = now - 9 * 24 * 3600,
                Expires = now + 1 * 24 * 3600, Read = true },
        };
        // Extra-Briefe bis die gewünschte Anzahl da ist.
        for (int i = result.Count; i < count; i++)
        {
            // Filler letters continue the ids after the six fixed ones: with count 60 they run
            // from 7 to 60, and letter i was sent i minutes ago.
            result.Add(new MailHeader
            {
                Id = i + 1,
                From = "Spieler" + i,
                Subject = "Brief " + i,
                Sent = now - i * 60,
                Expires = now + 20 * 24 * 3600,
                Read = true,
            });
        }
        // Cuts the list when count is below six, so Sample(3) returns only the letters with ids 1
        // to 3.
        return result.GetRange(0, System.Math.Min(count, result.Count));
    }

    /// <summary>
    /// Volle Runde ohne Fenster: Liste holen, lesen, Anhang nehmen, senden.
    /// </summary>
    private static async void Play(Node host)
    {
        // Gold is stored before Take so the log can print the change that the attachment caused.
        long bagGold = GameSession.Inventory.Gold;
        GameSession.Inventory.AddExact("sword_plain", 2);

        // Every message from MailClient.Report, including the errors of the last two sends, is
        // printed with a [MAIL] prefix.
        MailClient.Reported += text => GD.Print("[MAIL] Meldung: " + text);

        MailClient.Open();
        GD.Print($"[MAIL] Postfach: {MailClient.Letters.Count} Briefe, ungelesen {MailClient.Unread}");

        // Waits 0.3 seconds without blocking the scene; the rest of the method runs after the
        // timer signal.
        await host.ToSignal(host.GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);

        if (MailClient.Letters.Count > 0)
        {
            long id = MailClient.Letters[0].Id;
            MailClient.Read(id);
            // If BodyOf returns null, null text is passed to Resolve.
            GD.Print("[MAIL] gelesen: Text '" + MailUi.Resolve(MailClient.BodyOf(id)?.Text, MailClient.Letters[0].System) + "'");
            MailClient.Take(id);
            GD.Print($"[MAIL] Anhang genommen: Gold {bagGold} -> {GameSession.Inventory.Gold}, Tränke {GameSession.Inventory.CountOf("potion_hp")}");
        }

        MailClient.ToggleAttachment(GameSession.Inventory.Find("sword_plain"));
        long before = GameSession.Inventory.Gold;
        // Postage is taken as the gold difference before and after Send.
        MailClient.Send("Postfreund", "Testbrief", "Hallo Postfreund");
        GD.Print($"[MAIL] gesendet: Gold {before} -> {GameSession.Inventory.Gold} (Porto {before - GameSession.Inventory.Gold}), Schwerter {GameSession.Inventory.CountOf("sword_plain")}");

        // Fehlerfälle: unbekannter Empfänger, Brief an sich selbst.
        MailClient.Send("Niemand", "x", "y");
        // Sends to the player's own character name, the second error case.
        MailClient.Send(GameSession.CharacterName, "an mich", "nein");
    }
}
