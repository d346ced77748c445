/*
 * Message types for the doctor exchange. The client sends open, give and reset requests, all under
 * the shared abstract DoctorMsg base. The server answers with a DoctorStateMsg snapshot and a
 * DoctorResultMsg.
 */
namespace Obverio.Shared;

public abstract class DoctorMsg : ClientMsg { }

public sealed class DoctorOpenMsg : DoctorMsg { }
public sealed class DoctorGiveMsg : DoctorMsg { }
public sealed class DoctorResetMsg : DoctorMsg { }

/// <summary>
/// Count and Needed are separate ints, so a client can show progress as Count of Needed without
/// another message.
/// </summary>
public sealed class DoctorStateMsg : ServerMsg
{
    public string Item { get; set; } = "";
    public string Recipe { get; set; } = "";
    public int Count { get; set; }
    public int Needed { get; set; }
    public long Seconds { get; set; }
    public bool Done { get; set; }
    public string BuffKind { get; set; } = "";
    public int BuffPercent { get; set; }
    public int SuccessPercent { get; set; }
}

public sealed class DoctorResultMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public bool BuffGranted { get; set; }
}
