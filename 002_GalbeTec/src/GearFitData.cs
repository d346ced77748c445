using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;

/// <summary>
/// Per-model fit data for held and worn gear, read from a JSON file: where a model sits
/// in the hand, how long it is meant to read, and which bone and tilt each weapon kind
/// uses. A model without an entry gets the file's default fit.
///
/// Relative entries place the grip along the model's Y axis as a fraction of the model's
/// length, and scale the model to the wanted length.
/// </summary>
public static class GearFitData
{
    public sealed record PoseInfo(string Bone, float Tilt, float Lift);
    public sealed record FitInfo(Vector3 Grip, float Scale, Vector3? OffHandGrip = null, Color? Mist = null);

    private const string FileName = "gear_fits.json";
    private static GearFitFile? _file;
    private static readonly Dictionary<string, FitInfo> FitCache = new();

    /// <summary>
    /// The file is read on first access and kept for the rest of the run.
    /// </summary>
    private static GearFitFile File => _file ??= DataFiles.Read<GearFitFile>(FileName);

    public static Vector3 HandPalm => FitPoint(File.HandPalm, new Vector3(-0.04f, 0.085f, 0));
    public static Vector3 ArmorPalm => FitPoint(File.ArmorPalm, new Vector3(0, -0.12f, 0));

    public static string ArmorBone => string.IsNullOrEmpty(File.ArmorBone) ? "mixamorig_Spine2" : File.ArmorBone;
    // Which bone holds each weapon kind and how far it tilts; kinds without an entry go
    // in the right hand at a 50 degree tilt.
    public static PoseInfo Pose(WeaponKind kind) => File.Poses != null && File.Poses.TryGetValue(kind.ToString(), out var e)
        ? new PoseInfo(e.Bone ?? "mixamorig_RightHand", e.Tilt, e.Lift)
        : new PoseInfo("mixamorig_RightHand", 50f, 0f);

    public static string CalibrationReference => File.CalibrationReference ?? "res://assets/characters/krieger.glb";
    /// <summary>
    /// A model counts as calibrated only when its exact path string appears in the list.
    /// </summary>
    public static bool IsCalibrated(string modelPath) => File.Calibrated?.Contains(modelPath) == true;

    /// <summary>
    /// An entry with an empty path is treated the same as a missing entry, and null is returned.
    /// </summary>
    public static string? HeroModel(ClassId id) => File.Heroes != null && File.Heroes.TryGetValue(id.ToString(), out var p) && !string.IsNullOrEmpty(p) ? p : null;

    public static FitInfo Fit(string modelPath)
    {
        // The first resolved fit for a path is cached. Later edits to the file data are not picked
        // up for that path.
        if (FitCache.TryGetValue(modelPath, out var cached)) return cached;
        FitInfo fit;
        // A path with no entry, or a missing Fits map, falls back to DefaultFit. With no default
        // either, a fixed grip at −0.2 on Y and scale 1 is used.
        var entry = File.Fits != null && File.Fits.TryGetValue(modelPath, out var e) ? e : File.DefaultFit;
        fit = entry == null ? new FitInfo(new Vector3(0, -0.2f, 0), 1f) : Resolve(entry);
        FitCache[modelPath] = fit;
        return fit;
    }

    // Relative entries put the grip at a fraction of the model's length along its Y axis and
    // scale it to the wanted length. The raw vectors are the fallback for entries without a
    // model length.
    private static FitInfo Resolve(GearFitEntry e)
    {
        // Example: ModelLength 2, GripAt 0.3 and Length 1.2 give a grip at Y 0.6 and a scale of
        // 0.6. A ModelLength of 0 or less switches to the raw Grip and Scale values.
        var (grip, scale) = e.ModelLength > 0
            ? (new Vector3(0, e.GripAt * e.ModelLength, 0), e.Length / e.ModelLength)
            : (e.Grip is { Length: 3 } g ? new Vector3(g[0], g[1], g[2]) : Vector3.Zero, e.Scale > 0 ? e.Scale : 1f);
        Vector3? offHand = e.OffHand is { Length: 3 } o ? new Vector3(o[0], o[1], o[2]) : null;
        // A non-empty Mist is parsed as a Godot color string. An empty Mist or a missing one
        // leaves no mist.
        Color? mist = !string.IsNullOrEmpty(e.Mist) ? new Color(e.Mist!) : null;
        return new FitInfo(grip, scale, offHand, mist);
    }

    /// <summary>
    /// Only a three-element array counts as a point. A null array or one of any other length yields
    /// the fallback.
    /// </summary>
    private static Vector3 FitPoint(float[]? v, Vector3 fallback) => v is { Length: 3 } ? new Vector3(v[0], v[1], v[2]) : fallback;
}

// -------------------------------------------------------------------
// The fit file as plain data.
// -------------------------------------------------------------------

public sealed class GearFitFile
{
    public Dictionary<string, string> Heroes { get; set; }
    public string CalibrationReference { get; set; }
    public List<string> Calibrated { get; set; }
    public float[] HandPalm { get; set; }
    public string ArmorBone { get; set; }
    public float[] ArmorPalm { get; set; }
    public GearFitEntry DefaultFit { get; set; }
    public Dictionary<string, GearPoseEntry> Poses { get; set; }
    public Dictionary<string, GearFitEntry> Fits { get; set; }
}

public sealed class GearPoseEntry
{
    public string Bone { get; set; }
    public float Tilt { get; set; }
    public float Lift { get; set; }
}

public sealed class GearFitEntry
{
    public float[] Grip { get; set; }
    public float Scale { get; set; }
    public float ModelLength { get; set; }
    public float GripAt { get; set; }
    public float Length { get; set; }
    public float[] OffHand { get; set; }
    public string Mist { get; set; }
}
