using System.Text;

namespace Obverio.Shared;

/// <summary>
/// Чистые правила почты, без состояния: проверки счёта (денег ровно столько, сколько есть,
/// без переполнения в отрицательные) проверяются отдельно от ящиков.
/// </summary>
public static class MailRules
{
    /// <summary>
    /// Upper limit both for gold sent and for a purse when taking letter gold.
    /// </summary>
    private const long MaxGold = 1_000_000_000_000;

    // ---------------------------------------------------------------- ошибки

    public static string ErrorCode(MailResult result) => result switch
    {
        MailResult.Ok => "",
        MailResult.NoRecipient => "mail_no_recipient",
        MailResult.Self => "mail_self",
        MailResult.BoxFull => "mail_box_full",
        MailResult.Rate => "mail_rate",
        MailResult.Subject => "mail_subject",
        MailResult.TooLong => "mail_too_long",
        MailResult.NoAttachments => "mail_no_attachments",
        MailResult.TooManyItems => "mail_too_many_items",
        MailResult.BadItem => "mail_bad_item",
        MailResult.NoGold => "mail_no_gold",
        MailResult.GoldCap => "mail_gold_cap",
        MailResult.NotFound => "mail_not_found",
        MailResult.Expired => "mail_expired",
        MailResult.HasAttachment => "mail_has_attachment",
        MailResult.NoAttachment => "mail_no_attachment",
        MailResult.NoRoom => "inventory_full",
        MailResult.Partial => "mail_partial",
        MailResult.CrossKingdom => "mail_cross_kingdom",
        _ => "mail_error",
    };

    // ---------------------------------------------------------------- текст

    /// <summary>Имя без учёта регистра и крайних пробелов.</summary>
    public static string Key(string name) => (name ?? "").Trim().ToLowerInvariant();


    /// <summary>
    /// Очищает текст письма: отбрасывает запрещённые символы, а перевод строки оставляет,
    /// только если это разрешено (в теме его быть не должно - она одна строка в списке).
    /// </summary>
    public static string Clean(string text, bool allowNewline)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        var sb = new StringBuilder(text.Length);
        // Turns CRLF and lone CR into LF first, so each line break is kept or dropped as a single
        // character.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');

        foreach (char c in normalized)
        {
            if (c == '\n' && allowNewline)
            {
                sb.Append('\n');
                continue;
            }

            if (TextSafety.IsBlockedChar(c))
                continue;

            sb.Append(c);
        }

        // Trim runs after filtering, so a subject made only of spaces or blocked characters
        // becomes empty and is refused.
        return sb.ToString().Trim();
    }

    // ---------------------------------------------------------------- вложения

    /// <summary>
    /// Проверяет вложения целиком, не трогая инвентарь. В <paramref name="owners"/> - стеки,
    /// откуда будут взяты предметы.
    /// </summary>
    public static MailResult CheckAttachment(Inventory inventory, IReadOnlyList<int>? slots,
        long gold, long postage, out List<int> owners)
    {
        owners = [];
        slots ??= [];

        bool anything = slots.Count > 0 || gold > 0;
        if (anything && !MailConfig.Attachments)
            return MailResult.NoAttachments;
        if (slots.Count > MailConfig.MaxItems)
            return MailResult.TooManyItems;

        // A negative amount could otherwise add gold to the sender, so it is refused here.
        if (gold < 0 || gold > MaxGold)
            return MailResult.NoGold;

        // Один стек нельзя вложить дважды.
        foreach (int slot in slots)
        {
            if (TradeRules.CheckItem(inventory, slot, out int owner) is not null)
                return MailResult.BadItem;
            // Duplicate slots, or two slots that point to the same owner stack, are both refused.
            if (owners.Contains(owner))
                return MailResult.BadItem;

            owners.Add(owner);
        }

        // Written so the sum is never formed: gold near the cap plus postage could overflow.
        if (inventory.Gold < postage || inventory.Gold - postage < gold)
            return MailResult.NoGold;

        return MailResult.Ok;
    }

    /// <summary>Снимает подобранное с инвентаря и сохраняет как вложения</summary>
    public static List<StackSave> TakeFromBag(Inventory inventory, IEnumerable<int> owners)
    {
        var items = new List<StackSave>();
        int order = 0;
        foreach (int owner in owners)
            items.Add(StackSave.From(order++, inventory.Take(owner)));
        return items;
    }

    /// <summary>
    /// Отдаёт вложения получателю. То, что не влезло, остаётся в письме - забрать его можно потом.
    /// </summary>
    public static MailResult Receive(Inventory inventory, MailLetter letter)
    {
        if (!letter.HasAttachment)
            return MailResult.NoAttachment;

        bool any = false;

        if (letter.Gold > 0)
        {
            // Gold that would push the purse over MaxGold stays in the letter. At 999_999_999_990
            // only 10 more fits.
            long room = Math.Max(0, MaxGold - inventory.Gold);
            long give = Math.Min(letter.Gold, room);
            if (give > 0)
            {
                inventory.AddGold(give);
                letter.Gold -= give;
                any = true;
            }
        }

        // Works on a copy, because items are removed from letter.Items during the loop.
        foreach (var save in letter.Items.ToList())
        {
            var info = ItemDatabase.Get(save.ItemId);
            // Unknown item ids and empty stacks are skipped and stay in the letter, which can then
            // never be emptied.
            if (info is null || save.Count <= 0)
                continue;

            var stack = save.ToStack();
            int left = save.Count;

            // Простые предметы кладутся стопкой, особые - по одной копии.
            if (info.MaxStack > 1 && stack.Plus == 0 && stack.Bonuses.Count == 0
                && stack.Charge == 0 && !stack.Active)
            {
                // After this, left holds what is left over.
                left = inventory.Add(save.ItemId, save.Count);
            }
            else
            {
                left = save.Count;
                while (left > 0 && inventory.AddCopy(stack))
                    left--;
            }

            if (left < save.Count)
                any = true;

            if (left <= 0)
                letter.Items.Remove(save);
            else
                save.Count = left;
        }

        if (!any)
            return MailResult.NoRoom;

        // Unknown items left behind do not count, so a letter holding only those still reports Ok.
        return letter.Gold > 0 || letter.Items.Any(i => ItemDatabase.Get(i.ItemId) is not null)
            ? MailResult.Partial
            : MailResult.Ok;
    }
}
