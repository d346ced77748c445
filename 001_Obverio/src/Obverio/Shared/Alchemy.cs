using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>A tree that yields an ingredient.</summary>
public sealed class AlchemyTreeDto
{
    /// <summary>
    /// These settings are filled by System.Text.Json from the data file; any property missing there
    /// keeps the default written here.
    /// </summary>
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    public string Ingredient { get; set; } = "";
    public string Color { get; set; } = "#ffffff";
}

/// <summary>A level in which trees spawn.</summary>
public sealed class AlchemyMapDto
{
    public int Level { get; set; }
    public int MaxTrees { get; set; }
}

public sealed class AlchemySpawnDto
{
    public int Level { get; set; }
    public string Tree { get; set; } = "";
    public float Weight { get; set; }
}

/// <summary>A mixing station and what it must allow.</summary>
public sealed class AlchemyMixerDto
{
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    /// <summary>
    /// The highest recipe stage this station can attempt, compared with AlchemyRecipeDto.Stage.
    /// </summary>
    public int MaxStage { get; set; } = 1;
    public int MinRank { get; set; } = 1;
}

/// <summary>A combination one station can attempt.</summary>
public sealed class AlchemyRecipeDto
{
    public string Id { get; set; } = "";
    public int Stage { get; set; } = 1;
    /// <summary>The placed ingredient.</summary>
    public string Input { get; set; } = "";
    public int InputAmount { get; set; } = 1;
    /// <summary>The ingredient taken from the inventory.</summary>
    public string Input2 { get; set; } = "";
    /// <summary>
    /// Defaults to 0, unlike InputAmount, which defaults to 1.
    /// </summary>
    public int Input2Amount { get; set; }
    /// <summary>What a successful mix brings back.</summary>
    public string Output { get; set; } = "";
    public int OutputAmount { get; set; } = 1;
    public int MinRank { get; set; } = 1;
    /// <summary>A rarer reward.</summary>
    public string RareItem { get; set; } = "";
    /// <summary>
    /// The drop chance for RareItem.
    /// </summary>
    public float Chance { get; set; }
    public string Effect { get; set; } = "";
    public float EffectMin { get; set; }
    public float EffectMax { get; set; }
    public float DurationMinMinutes { get; set; }
    public float DurationMaxMinutes { get; set; }
}

public sealed class AlchemyFile
{
    public bool Enabled { get; set; }
    public int MinLevel { get; set; } = 30;
    public float AttemptSeconds { get; set; } = 3f;
    public float Reach { get; set; } = 3f;
    /// <summary>How many items one collection costs.</summary>
    public int IngredientAmount { get; set; } = 1;
    /// <summary>
    /// BaseChance and MaxChance are on a 0 to 100 scale, as their defaults of 25 and 80 show.
    /// </summary>
    public float BaseChance { get; set; } = 25f;
    public float MaxChance { get; set; } = 80f;
    /// <summary>Seconds a gathered tree waits before disappearing.</summary>
    public float TreeSeconds { get; set; } = 600f;
    /// <summary>How many times one tree yields.</summary>
    public int TreeUses { get; set; } = 5;
    /// <summary>How close two trees may appear.</summary>
    public float MinSpacing { get; set; } = 12f;
    /// <summary>Seconds between the server adding trees to a level.</summary>
    public float SpawnIntervalSeconds { get; set; } = 20f;
    /// <summary>How far from a voyager a tree may appear.</summary>
    public float SpawnMinDistance { get; set; } = 20f;
    public float SpawnMaxDistance { get; set; } = 110f;
    public long BookExpCost { get; set; }
    public List<AlchemyTreeDto> Trees { get; set; } = new();
    public List<AlchemyMapDto> Maps { get; set; } = new();
    public List<AlchemySpawnDto> Spawns { get; set; } = new();
    public List<AlchemyMixerDto> Mixers { get; set; } = new();
    public List<AlchemyRecipeDto> Recipes { get; set; } = new();
    public string BookItem { get; set; } = "alchemy_book";
    /// <summary>Chance the book drops.</summary>
    public float BookChance { get; set; } = 100f;
    /// <summary>The chance a recipe starts from.</summary>
    public float BaseCraftChance { get; set; } = 90f;
    /// <summary>How long a crafted book takes to arrive, in hours.</summary>
    public float BookWaitMinHours { get; set; }
    public float BookWaitMaxHours { get; set; }
}

public static class AlchemyData
{
    static AlchemyFile? _file;

    /// <summary>
    /// The file is read lazily on first use; the ??= is not locked, so two threads arriving first
    /// may each read it.
    /// </summary>
    public static AlchemyFile File => _file ??= DataFiles.Read<AlchemyFile>("alchemy.json");

    /// <summary>
    /// Passing null makes the next access read the file again; passing a file replaces the data.
    /// </summary>
    public static void Reset(AlchemyFile? file = null) => _file = file;
}
