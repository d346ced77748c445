/// <summary>
/// Storage contract whose PIN, transfer, move and expand calls return a string; transfer targets
/// default to -1.
/// </summary>
public interface IStorageService
{
    void Open();
    void Close();
    string Create(string pin);
    string Unlock(string pin);
    string Deposit(int inventoryIndex, int to = -1);
    string Withdraw(int storageIndex, int to = -1);
    string Move(int from, int to);
    string Expand();
}
