/*
 * Stores a rectangular grid of walkability bytes over the X/Z plane and answers point queries
 * against it. Cells are row-major, with the row taken from Z and the column from X, at index row *
 * Width + col. Create fills a grid by sampling each cell's center, and ToJson/FromJson round-trip
 * it as JSON carrying the bytes gzip-compressed and base64-encoded; FromJson returns null on
 * malformed input instead of throwing.
 */
using System.Text.Json;

namespace Obverio.Shared;

/// Byte ma walkability: Blocked / PlayerOnly / Open.
/// Czysta struktura bez Unity — wspólna dla serwera i stron procesu bake'u.
public sealed class WalkGrid
{
    public const byte Blocked    = 0;
    public const byte PlayerOnly = 1;
    public const byte Open       = 2;

    /// <summary>
    /// Must hold Width * Height bytes in row-major order; At indexes into it directly.
    /// </summary>
    private readonly byte[] _cells;

    public WalkGrid(float minX, float minZ, float cell, int width, int height, byte[] cells)
    {
        MinX = minX; MinZ = minZ; Cell = cell; Width = width; Height = height; _cells = cells;
    }

    public float MinX { get; }
    public float MinZ { get; }
    public float Cell { get; }
    public int Width { get; }
    public int Height { get; }

    /// Czy punkt leży w obrębie siatki.
    public bool Contains(float x, float z) =>
        x >= MinX && z >= MinZ && x < MinX + Width * Cell && z < MinZ + Height * Cell;

    /// <summary>
    /// Points outside the grid read as Blocked. Example: MinX 0, Cell 0.5, x 1.2 gives column
    /// (int)2.4 = 2.
    /// </summary>
    public byte At(float x, float z)
    {
        if (!Contains(x, z)) return Blocked;
        int col = (int)((x - MinX) / Cell);
        int row = (int)((z - MinZ) / Cell);
        return _cells[row * Width + col];
    }

    /// Postać gracza/moba — PlayerOnly i Open przechodzą.
    public bool CanStand(float x, float z) => At(x, z) >= PlayerOnly;

    /// Potwór — tylko czysty Open.
    public bool CanMonsterWalk(float x, float z) => At(x, z) == Open;

    /// <summary>
    /// The sampler receives cell centers: with minX 10 and cell 2, column 0 samples x 11.
    /// </summary>
    public static WalkGrid Create(float minX, float minZ, float cell, int width, int height,
        System.Func<float, float, byte> sample)
    {
        var cells = new byte[width * height];
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                cells[row * width + col] = sample(minX + (col + 0.5f) * cell,
                    minZ + (row + 0.5f) * cell);
            }
        }
        return new WalkGrid(minX, minZ, cell, width, height, cells);
    }

    // --- serializacja: gzip + base64 w zwykłym JSON ---

    private sealed class Dto
    {
        public float MinX { get; set; }
        public float MinZ { get; set; }
        public float Cell { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Version { get; set; } = 1;
        public string Data { get; set; } = "";
    }

    public string ToJson()
    {
        using var raw = new MemoryStream();
        // leaveOpen keeps raw usable after the gzip stream is disposed; the inner block must close
        // before raw.ToArray so the compressed tail is flushed.
        using (var gz = new System.IO.Compression.GZipStream(raw,
            System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(_cells, 0, _cells.Length);
        var dto = new Dto
        {
            MinX = MinX, MinZ = MinZ, Cell = Cell, Width = Width, Height = Height,
            Data = Convert.ToBase64String(raw.ToArray()),
        };
        // Writes camelCase names; FromJson reads case-insensitively, so either naming loads.
        return JsonSerializer.Serialize(dto,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }

    public static WalkGrid? FromJson(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Rejects non-positive sizes or cell size and grids over 4,000,000 cells; the long
            // product keeps this check from overflowing int.
            if (dto == null || dto.Width <= 0 || dto.Height <= 0 || (long)dto.Width * dto.Height > 4_000_000
                || dto.Cell <= 0f)
                return null;
            using var raw = new MemoryStream(Convert.FromBase64String(dto.Data));
            using var gz = new System.IO.Compression.GZipStream(raw,
                System.IO.Compression.CompressionMode.Decompress);
            var cells = new byte[dto.Width * dto.Height];
            int total = 0;
            // A gzip read can return fewer bytes than requested, so it loops; a stream ending
            // before the grid is full yields null, and any extra data is ignored.
            while (total < cells.Length)
            {
                int n = gz.Read(cells, total, cells.Length - total);
                if (n == 0) return null;
                total += n;
            }
            return new WalkGrid(dto.MinX, dto.MinZ, dto.Cell, dto.Width, dto.Height, cells);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidDataException)
        {
            // Malformed JSON, invalid base64 or corrupt gzip data all become null; other exception
            // types still propagate.
            return null;
        }
    }
}
