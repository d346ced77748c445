namespace Obverio.Shared;

/// Post-proces bake'u: zostawia tylko największy spójny obszar stania, reszta
/// (odcięte kieszenie) dostaje Blocked. Czysta funkcja bez Unity.
public static class WalkGridAreas
{
    /// Zwraca nową siatkę, w której komórki spoza największego obszaru są Blocked.
    /// `removed` to liczba komórek stania, które wypadły.
    public static WalkGrid KeepLargestArea(WalkGrid grid, out int removed)
    {
        // Flood fill with four-neighbour connectivity, so diagonal-only contact does not join two
        // areas.
        int width = grid.Width, height = grid.Height;
        var label = new int[width * height];                        // 0 = nieodwiedzone
        // Index 0 is a dummy so area ids start at 1 and label 0 stays "unvisited".
        var sizes = new List<int> { 0 };
        var stack = new Stack<int>();

        for (int start = 0; start < label.Length; start++)
        {
            if (label[start] != 0 || !Standable(grid, start)) continue;
            int id = sizes.Count, size = 0;
            // Cells are labelled when pushed, not when popped, so none is pushed twice and size
            // counts each once.
            label[start] = id;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int cell = stack.Pop(); size++;
                int row = cell / width, col = cell % width;
                Push(row - 1, col); Push(row + 1, col);
                Push(row, col - 1); Push(row, col + 1);
            }
            sizes.Add(size);

            void Push(int r, int c)
            {
                if (r < 0 || c < 0 || r >= height || c >= width) return;
                int i = r * width + c;
                if (label[i] == 0 && Standable(grid, i)) { label[i] = id; stack.Push(i); }
            }
        }

        // On a tie the earlier-found area wins, because only a strictly larger size replaces it.
        int largest = 0;
        for (int id = 1; id < sizes.Count; id++)
            if (sizes[id] > sizes[largest]) largest = id;

        removed = 0;
        for (int id = 1; id < sizes.Count; id++) if (id != largest) removed += sizes[id];

        return WalkGrid.Create(grid.MinX, grid.MinZ, grid.Cell, width, height,
            (x, z) =>
            {
                int col = (int)((x - grid.MinX) / grid.Cell);
                int row = (int)((z - grid.MinZ) / grid.Cell);
                // largest 0 means no standable cell at all, so every cell becomes Blocked; kept
                // cells retain their PlayerOnly or Open value.
                if (label[row * width + col] != largest || largest == 0) return WalkGrid.Blocked;
                return grid.At(x, z);
            });
    }

    // Komórka należy do obszaru, gdy postać może na niej stanąć (środek komórki).
    private static bool Standable(WalkGrid grid, int cell) =>
        grid.CanStand(
            grid.MinX + ((cell % grid.Width) + 0.5f) * grid.Cell,
            grid.MinZ + ((cell / grid.Width) + 0.5f) * grid.Cell);
}
