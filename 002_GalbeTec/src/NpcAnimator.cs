using System.Collections.Generic;
using Godot;

// Spielt zufaellige Standgesten eines NPC-Modells ab; Lauf- und Rennclips
// bleiben aussen vor.
public partial class NpcAnimator : Node
{
    readonly List<string> _clips = new();
    readonly RandomNumberGenerator _rng = new();
    AnimationPlayer _player;
    string _last = "";

    public void Setup(AnimationPlayer player)
    {
        _player = player;
        _rng.Randomize();
        foreach (string name in player.GetAnimationList())
        {
            string lower = name.ToLowerInvariant();
            // Matching is case-insensitive substring, so any clip containing "run" or "walk" is
            // skipped, as is "reset".
            if (lower == "reset" || lower.Contains("run") || lower.Contains("walk")) continue;
            _clips.Add(name);
        }
        // No idle clips: the model keeps the pose set earlier.
        if (_clips.Count == 0) return;
        // Nur ein Clip: in Schleife abspielen.
        if (_clips.Count == 1)
        {
            player.GetAnimation(_clips[0]).LoopMode = Animation.LoopModeEnum.Linear;
            player.Play(_clips[0]);
            return;
        }
        // Mehrere: jeden Clip einmal abspielen, danach zufaellig den naechsten waehlen.
        foreach (string name in _clips)
            player.GetAnimation(name).LoopMode = Animation.LoopModeEnum.None;
        // Every finished clip schedules the next one after a pause, which keeps the cycle running.
        player.AnimationFinished += _ => Next(true);
        Next(false);
    }

    async void Next(bool pause)
    {
        // Pause von ein bis vier Sekunden zwischen den Gesten.
        if (pause)
        {
            await ToSignal(GetTree().CreateTimer(_rng.RandfRange(1f, 4f)), SceneTreeTimer.SignalName.Timeout);
            // The timer can outlive the NPC; leaving here avoids playing on a removed player.
            if (!IsInsideTree()) return;
        }
        string pick;
        // Never repeats the previous clip; with at least two clips the loop ends.
        do { pick = _clips[_rng.RandiRange(0, _clips.Count - 1)]; } while (pick == _last && _clips.Count > 1);
        _last = pick;
        // 0.3 s blend between gestures.
        _player.Play(pick, 0.3);
    }
}
