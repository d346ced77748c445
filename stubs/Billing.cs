// Stand-in for the item shop's billing service (an account's wrench balance, its purchases and the
// wrench credits that chests hand in), which is not available here. It answers unpaid: every
// balance is 0, so no purchase goes through, and no credit is taken, so credits stay pending on the
// character. Only a test's own call to SetBalance gives an account money.
namespace Obverio.Server.Host;

public sealed class Billing
{
    private readonly Dictionary<int, long> _balances = new();

    public void SetBalance(int account, long balance) { lock (_balances) _balances[account] = balance; }

    public long Balance(int account) { lock (_balances) return _balances.GetValueOrDefault(account); }

    /// <summary>Takes the price from the balance; false, and nothing taken, when it is short.</summary>
    public bool TryCharge(int account, long price)
    {
        lock (_balances)
        {
            if (_balances.GetValueOrDefault(account) < price) return false;
            _balances[account] -= price;
            return true;
        }
    }

    public void Refund(int account, long price) { lock (_balances) _balances[account] = _balances.GetValueOrDefault(account) + price; }

    /// <summary>Whether billing took a chest's wrench credit; this stand-in takes none.</summary>
    public bool Credit(int account, Obverio.Shared.WrenchCredit credit) => false;
}
