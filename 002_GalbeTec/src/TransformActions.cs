/// <summary>
/// Turns transformation result codes into chat text and a sound, and routes transformation item
/// use, server messages and the /untransform command into the shared GameSession.Transform state.
/// Offline, UseOffline runs TransformRules locally. Online, OnState and OnRead apply the server's
/// results to that same state. Either way, results are reported through Report, which formats them
/// with Text and Duration.
/// </summary>
public static class TransformActions
{
    public static string Text(string code, int number = 0, string label = "")
    {
        // Codes without the transform_ prefix, and transform_not_orb and transform_not_book, yield
        // null, so Report posts nothing for them.
        if (code == null || !code.StartsWith("transform_") ||
            code == "transform_not_orb" || code == "transform_not_book")
            return null;
        // These three refusals share the single blocked message.
        if (code == "transform_no_skill" || code == "transform_no_fishing" ||
            code == "transform_no_mount")
            code = "transform_blocked";
        string key = TKeys.Tr(TKeys.TransformCode(code));
        return code switch
        {
            "transform_advanced" => string.Format(key, label),
            "transform_progress" => string.Format(key, number),
            _ => key,
        };
    }
    public static string Duration(long seconds)
    {
        seconds = System.Math.Max(0, seconds);
        long hours = seconds / 3600;
        // Leftover seconds round up to whole minutes: 3661 gives 1 h 2 min, and 59 gives 1 min.
        long minutes = (seconds % 3600 + 59) / 60;
        return hours > 0 ? $"{hours} h {minutes} min" : $"{minutes} min";
    }
    public static string Tooltip(int rank)
    {
        return string.Format(TKeys.Tr("TRANSFORM_TOOLTIP"),
            Transformations.Label(rank), (Transformations.Seconds(rank) / 60.0).ToString("0.#"),
            Transformations.DamagePercent(rank).ToString("0.#"));
    }
    public static bool UseOffline(int index, ItemInfo info)
    {
        var builder = GameSession.Transform;
        if (info.Use == ItemUse.Transform)
        {
            Report(TransformRules.Code(TransformRules.Start(builder,
                GameSession.Inventory, index, GameSession.Stats.Level)));
            return true;
        }
        if (info.Use == ItemUse.TransformBook)
        {
            var outcome = TransformRules.Read(builder, GameSession.Stats,
                GameSession.Inventory, index,
                System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(), GameBootstrap.Random);
            Report(TransformRules.Code(outcome.Result), outcome.Left, outcome.WaitSeconds);
            return true;
        }
        // False means the item is neither transformation kind, leaving its use to the caller.
        return false;
    }
    public static void OnState(TransformStateMsg message)
    {
        // An empty monster or zero seconds from the server ends any local transformation.
        if (message.Monster.Length > 0 && message.Seconds > 0)
            GameSession.Transform.Begin(message.Monster, message.Seconds);
        else
            GameSession.Transform.End();
    }
    public static void OnRead(TransformReadMsg message)
    {
        // Progress is kept only on transform_progress and reset to 0 for every other code.
        GameSession.Transform.Set(message.Rank,
            message.Code == "transform_progress" ? GameSession.Transform.Done : 0, -1);
        Report(message.Code, message.Left, message.WaitSeconds);
    }
    public static bool TryCommand(string text)
    {
        if (!string.Equals(text?.Trim(), "/untransform",
            System.StringComparison.OrdinalIgnoreCase)) return false;
        // Online, local state is not changed here. The command returns true even when not
        // transformed, so the text is consumed.
        if (Online.Active) Online.Send(new TransformEndMsg());
        else if (GameSession.Transform.Active)
        {
            GameSession.Transform.End();
            Report("transform_ended");
        }
        return true;
    }
    public static void Report(string code, int left = 0, long waitSeconds = 0)
    {
        // Waiting is formatted here because Text would fill its placeholder with the count rather
        // than a duration.
        string text = code == "transform_waiting"
            ? string.Format(TKeys.Tr(TKeys.TransformCode(code)), Duration(waitSeconds))
            : Text(code, left, GameSession.Transform.Label);
        if (text != null) GameSession.Chat.AddSystem(text);
        if (code == "transform_advanced") Sfx.Play("levelup", 1f, 0.06f);
    }
}
