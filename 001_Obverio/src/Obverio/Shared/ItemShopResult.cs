namespace Obverio.Shared;

/// Wynik walidacji zakupu w sklepie przedmiotów.
public enum ItemShopResult { Ok, Unknown, NotOnSale, BadItem, NoRoom, BadPurchaseId }
