/*
 * Result codes for mail operations, numbered from Ok at zero through CrossKingdom.
 */
namespace Obverio.Shared;

/// Wynik operacji pocztowej.
public enum MailResult
{
    Ok, NoRecipient, Self, BoxFull, Rate, Subject, TooLong, NoAttachments, TooManyItems,
    BadItem, NoGold, GoldCap, NotFound, Expired, HasAttachment, NoAttachment, NoRoom,
    Partial, CrossKingdom,
}
