using Godot;

/// <summary>
/// Bewegungen der Skill-Animationen: Drehung und Rolle des ganzen Modells.
/// </summary>
public static class SkillMotion
{
    /// <summary>
    /// Abstand des Drehpunkts der Rolle in Meter.
    /// </summary>
    private const float RollPivot = 0.95f;

    /// <summary>Ganzes Figurenmodell einmal um sich selbst, nur die Hochachse.</summary>
    public static void Spin(Node3D model, float delay, float seconds, int turns,
        System.Action onStart, System.Action onEnd)
    {
        // The start angle is stored so the end callback can put back the exact value instead of
        // start plus whole turns.
        float start = model.Rotation.Y;
        var tween = model.CreateTween();
        tween.TweenInterval(delay);
        // The start callback runs after the delay, right when the turn begins.
        tween.TweenCallback(Callable.From(onStart));
        // Whole turns end at the same facing; for example 2 turns add 4π rad to Y.
        tween.TweenProperty(model, "rotation:y", start + Mathf.Tau * turns, seconds)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        tween.TweenCallback(Callable.From(() =>
        {
            // Only Y is reset, so changes to X or Z made elsewhere during the tween are kept.
            model.Rotation = new Vector3(model.Rotation.X, start, model.Rotation.Z);
            onEnd();
        }));
    }

    /// <summary>
    /// Rolle um die Längsachse, weich beschleunigt, mit einem Bogen nach oben.
    /// </summary>
    public static void Roll(Node3D model, float delay, float seconds, int turns,
        float height, System.Action onStart, System.Action onEnd)
    {
        // Rotation and position are saved first so every tween step builds on the start pose and
        // errors cannot add up.
        Vector3 angle = model.Rotation;
        Vector3 position = model.Position;
        // Die Figur trägt die Blickrichtung in Y; der Versatz folgt ihr.
        Basis facing = new Basis(Vector3.Up, angle.Y);
        var tween = model.CreateTween();
        tween.TweenInterval(delay);
        tween.TweenCallback(Callable.From(onStart));
        tween.TweenMethod(Callable.From<float>(t =>
        {
            // SmoothStep gives a slow start and end; at t = 0.5 the angle is exactly half of all
            // turns.
            float a = Mathf.Tau * turns * Mathf.SmoothStep(0f, 1f, t);
            // The arc is 0 at the start and end and reaches the full height at t = 0.5.
            float arc = height * Mathf.Sin(Mathf.Pi * t);
            // Drehung um einen Punkt über dem Boden, dazu der Bogen.
            Vector3 shift = new Vector3(RollPivot * Mathf.Sin(a),
                RollPivot * (1f - Mathf.Cos(a)) + arc, 0f);
            // Z is set from the saved start plus a, not added to the current value, so each step
            // replaces the last.
            model.Rotation = new Vector3(angle.X, angle.Y, angle.Z + a);
            model.Position = position + facing * shift;
        }), 0f, 1f, seconds);
        tween.TweenCallback(Callable.From(() =>
        {
            // The exact start pose is restored at the end, so rounding left by the last tween step
            // does not remain.
            model.Rotation = angle;
            model.Position = position;
            onEnd();
        }));
    }
}
