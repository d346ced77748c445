/// <summary>
/// The class branch choice over the server: the request is sent and the
/// confirmed branch comes back as a notification. Null means the request
/// was sent.
/// </summary>
public sealed class OnlineClassChoiceService : IClassChoiceService
{
    public string Choose(string branchId)
    {
        Online.Send(new ClassChooseMsg { BranchId = branchId });
        // Null means the request was sent; the outcome only arrives with the server's
        // notification.
        return null;
    }
}
