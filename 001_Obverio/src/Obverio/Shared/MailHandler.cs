/*
 * Turns each incoming mail message into one call on MailDirectory and the replies the player sees,
 * using the server-side character name rather than anything the client sends. A failure becomes a
 * single ErrorMsg carrying MailRules.ErrorCode of the result and returns MailOutcome.None. A
 * success sends result or body messages, mostly followed by SendList so the box and unread badge
 * refresh together. The returned MailOutcome names the letter that changed so the caller can save
 * it, with Urgent set for send, take and delete but not for read.
 */
namespace Obverio.Shared;

/// <summary>Итог почтовой команды: какое письмо изменилось и нужно ли сохранить его сразу.</summary>
public readonly record struct MailOutcome(long Id, bool Urgent)
{
    /// <summary>
    /// Id 0 means nothing changed: MailDirectory numbers new letters from 1, so a freshly sent
    /// letter is never mistaken for None.
    /// </summary>
    public static readonly MailOutcome None = new(0, false);
    public bool Changed => Id != 0;
}

/// <summary>
/// Обработчики почтовых сообщений.
/// </summary>
public static class MailHandler
{
    /// <summary>
    /// Возвращает: какие письма получателя изменились и нужно ли пересохраниться немедленно.
    /// Имя берётся с сервера, клиенту не верим.
    /// </summary>
    public static MailOutcome Run(MailDirectory mail, ServerPlayer player, MailMsg message)
    {
        string name = player.Sheet.Name;

        switch (message)
        {
            case MailOpenMsg:
                SendList(mail, player);
                return MailOutcome.None;

            case MailSendMsg send:
            {
                var result = mail.Send(player, send.To, send.Subject, send.Text,
                    send.Slots, send.Gold, out var letter);
                if (result != MailResult.Ok)
                {
                    player.Send(new ErrorMsg { Code = MailRules.ErrorCode(result) });
                    return MailOutcome.None;
                }
                // letter is non-null here because Send only fills it on Ok; the list refreshed
                // below is the sender's own box, since the recipient is notified inside Send.
                player.Send(new MailResultMsg { Code = "sent", Id = letter!.Id });
                SendList(mail, player);
                return new MailOutcome(letter.Id, true);
            }

            case MailReadMsg read:
            {
                var result = mail.Read(name, read.Id, out var letter);
                if (result != MailResult.Ok)
                {
                    player.Send(new ErrorMsg { Code = MailRules.ErrorCode(result) });
                    return MailOutcome.None;
                }
                // Тело и статус ящика - разные события: текст уже прочитан, важен лишь значок.
                player.Send(new MailBodyMsg { Id = letter!.Id, Text = letter.Text,
                    Gold = letter.Gold, Items = letter.Items });
                // Counted with the player's block list, so letters from hidden senders never light
                // the badge.
                player.Send(new MailNoticeMsg { Unread = mail.Unread(name, player.Blocked) });
                // Only the read flag changed, so the save can wait.
                return new MailOutcome(letter.Id, false);
            }

            case MailTakeMsg take:
            {
                var result = mail.Take(player, take.Id, out var letter);
                // Partial means some gold or items moved but the rest did not fit; it still counts
                // as success, and the letter keeps the remainder for a later take.
                if (result != MailResult.Ok && result != MailResult.Partial)
                {
                    player.Send(new ErrorMsg { Code = MailRules.ErrorCode(result) });
                    return MailOutcome.None;
                }
                player.Send(new MailBodyMsg { Id = letter!.Id, Text = letter.Text,
                    Gold = letter.Gold, Items = letter.Items });
                player.Send(new MailResultMsg
                {
                    Code = result == MailResult.Ok ? "taken" : "partial",
                    Id = letter.Id,
                });
                SendList(mail, player);
                return new MailOutcome(letter.Id, true);
            }

            case MailDeleteMsg delete:
            {
                var result = mail.Delete(name, delete.Id, delete.Force);
                if (result != MailResult.Ok)
                {
                    player.Send(new ErrorMsg { Code = MailRules.ErrorCode(result) });
                    return MailOutcome.None;
                }
                player.Send(new MailResultMsg { Code = "deleted", Id = delete.Id });
                SendList(mail, player);
                // The id comes from the request because the letter itself is already gone from the
                // directory.
                return new MailOutcome(delete.Id, true);
            }

            default:
                return MailOutcome.None;
        }
    }

    /// <summary>Список и значок сразу: клиенту незачем второй раз просить про непрочитанное</summary>
    public static void SendList(MailDirectory mail, ServerPlayer player)
    {
        var list = mail.List(player.Sheet.Name, player.Blocked);
        player.Send(new MailListMsg
        {
            Letters = list,
            BoxMax = MailConfig.BoxMax,
            SubjectMax = MailConfig.SubjectMax,
            TextMax = MailConfig.TextMax,
            MaxItems = MailConfig.MaxItems,
            PostageGold = MailConfig.PostageGold,
            PostagePerItem = MailConfig.PostagePerItem,
            Attachments = MailConfig.Attachments,
        });
        // List has already dropped expired letters and those from blocked senders, so counting
        // unread headers gives the same figure as Unread with the block list.
        player.Send(new MailNoticeMsg { Unread = list.Count(l => !l.Read) });
    }
}
