/// <summary>
/// The storage over the server: the bank lives there and only its
/// notifications update the client.
/// </summary>
public sealed class OnlineStorageService : IStorageService
{
    public void Open() => Online.Send(new StorageOpenMsg());
    public void Close() => Online.Send(new StorageCloseMsg());

    public string Create(string pin) => Send(new StorageCreateMsg { Pin = pin });
    public string Unlock(string pin) => Send(new StorageUnlockMsg { Pin = pin });
    public string Deposit(int inventoryIndex, int to) =>
        Send(new StorageDepositMsg { From = inventoryIndex, To = to });
    public string Withdraw(int storageIndex, int to) =>
        Send(new StorageWithdrawMsg { From = storageIndex, To = to });
    public string Move(int from, int to) => Send(new StorageMoveMsg { From = from, To = to });
    public string Expand() => Send(new StorageExpandMsg());

    /// <summary>
    /// Null: the request left for the server; the panel waits for the
    /// notification.
    /// </summary>
    static string Send(StorageMsg message)
    {
        Online.Send(message);
        return null;
    }
}
