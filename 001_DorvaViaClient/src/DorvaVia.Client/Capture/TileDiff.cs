namespace DorvaVia.Client.Capture;

/// <summary>
/// The screen cut into tiles: which of them changed between two frames, gathered into a few regions to send. Taken out
/// of <see cref="ScreenStreamer"/>, which marks tiles here for its refinements too.
/// </summary>
internal sealed class TileDiff
{
    internal const int Tile = 64;

    // When this much of the screen changed, one JPEG is smaller than the sum of regions around every changed tile,
    // and one picture is simpler to hold for the viewer than many.
    private const double FullFrameThreshold = 0.6;

    // While more than this many regions are left, two of them are joined even if that covers pixels which did not
    // change. A few larger regions are worth more than the work of finding the cheapest cover of a busy screen.
    private const int MaxRects = 6;

    // What one more region costs: its header and its own JPEG headers and Huffman tables.
    private const int RectOverheadTiles = 4;

    // Which tiles of the current frame changed since the frame the viewer holds, marked while the frame is cut into
    // rectangles and reused the same way every other scratch list here is.
    private bool[] _dirty = Array.Empty<bool>();

    /// <summary>Unmarks every tile of a <paramref name="cols"/> by <paramref name="rows"/> screen; the caller marks what it sends.</summary>
    internal bool[] Clear(int cols, int rows)
    {
        if (_dirty.Length < cols * rows)
        {
            _dirty = new bool[cols * rows];
        }

        Array.Clear(_dirty, 0, cols * rows);
        return _dirty;
    }

    // Which tiles of the frame differ from the previous one, gathered into regions; null when none do.
    internal List<RectInt>? FindChanges(byte[] previous, CapturedFrame current)
    {
        int width = current.Width;
        int height = current.Height;
        int stride = current.Stride;
        var now = current.Bgra;
        int cols = (width + Tile - 1) / Tile;
        int rows = (height + Tile - 1) / Tile;
        Clear(cols, rows);
        bool any = false;

        for (int row = 0; row < rows; row++)
        {
            int y0 = row * Tile;
            int y1 = Math.Min(height, y0 + Tile);

            // An unchanged stripe of the screen is the common case on quiet screens, and it decides immediately
            // here by comparing the stripe as one contiguous run of bytes.
            bool same = previous.AsSpan(y0 * stride, (y1 - y0) * stride).SequenceEqual(now.AsSpan(y0 * stride, (y1 - y0) * stride));
            if (same)
            {
                continue;
            }

            for (int col = 0; col < cols; col++)
            {
                int x0 = col * Tile * 4;
                int width4 = Math.Min(width, (col + 1) * Tile) * 4 - x0;
                for (int y = y0; y < y1; y++)
                {
                    if (!previous.AsSpan(y * stride + x0, width4).SequenceEqual(now.AsSpan(y * stride + x0, width4)))
                    {
                        _dirty[row * cols + col] = true;
                        any = true;
                        break;
                    }
                }
            }
        }

        if (!any)
        {
            return null;
        }

        var rects = GroupTiles(cols, rows, width, height);

        // Once most of the screen changed, one region covering it is cheaper than the rectangles around the changes.
        long changed = rects.Sum(r => (long)r.Width * r.Height);
        if (changed > width * (long)height * FullFrameThreshold)
        {
            return new List<RectInt>(1) { new(0, 0, width, height) };
        }

        return rects;
    }

    internal List<RectInt> GroupTiles(int cols, int rows, int width, int height)
    {
        // Horizontal runs of changed tiles on one row, grown downwards when the run above them spans the same
        // columns; any run not continued that way starts a box of its own.
        var finished = new List<Box>();
        var open = new List<Box>();
        for (int row = 0; row < rows; row++)
        {
            var runs = new List<Box>();
            for (int col = 0; col < cols;)
            {
                if (!_dirty[row * cols + col])
                {
                    col++;
                    continue;
                }

                int first = col;
                while (col < cols && _dirty[row * cols + col])
                {
                    col++;
                }

                int last = col - 1;
                int continued = open.FindIndex(b => b.X0 == first && b.X1 == last);
                if (continued >= 0)
                {
                    var b = open[continued] with { Y1 = row };
                    runs.Add(b);
                    open.RemoveAt(continued);
                }
                else
                {
                    runs.Add(new Box(first, row, last, row));
                }
            }

            finished.AddRange(open);
            open = runs;
        }

        finished.AddRange(open);

        MergeBoxes(finished);

        var rects = new List<RectInt>(finished.Count);
        foreach (var b in finished)
        {
            int x = b.X0 * Tile;
            int y = b.Y0 * Tile;
            rects.Add(new RectInt(x, y, Math.Min(width, (b.X1 + 1) * Tile) - x, Math.Min(height, (b.Y1 + 1) * Tile) - y));
        }

        return rects;
    }

    // Joins regions while that reduces what is sent: the amount they cover beyond their own tiles against what each
    // extra region costs on the wire.
    private static void MergeBoxes(List<Box> boxes)
    {
        // Over a busy screen the pairwise scan below is quadratic in the number of boxes, one joined per pass. Past
        // this many boxes one region covering them all is sent instead.
        if (boxes.Count > 24)
        {
            var cover = boxes[0];
            foreach (var b in boxes)
            {
                cover = cover.Union(b);
            }

            boxes.Clear();
            boxes.Add(cover);
            return;
        }

        while (boxes.Count > 1)
        {
            long bestExtra = long.MaxValue;
            int bestA = 0, bestB = 1;
            for (int a = 0; a < boxes.Count; a++)
            {
                for (int b = a + 1; b < boxes.Count; b++)
                {
                    long extra = boxes[a].Union(boxes[b]).Area - boxes[a].Area - boxes[b].Area - RectOverheadTiles;
                    if (extra < bestExtra)
                    {
                        bestExtra = extra;
                        bestA = a;
                        bestB = b;
                    }
                }
            }

            if (bestExtra > 0 && boxes.Count <= MaxRects)
            {
                break;
            }

            boxes[bestA] = boxes[bestA].Union(boxes[bestB]);
            boxes.RemoveAt(bestB);
        }
    }

    private readonly record struct Box(int X0, int Y0, int X1, int Y1)
    {
        public long Area => (long)(X1 - X0 + 1) * (Y1 - Y0 + 1);

        public Box Union(Box other) => new(Math.Min(X0, other.X0), Math.Min(Y0, other.Y0), Math.Max(X1, other.X1), Math.Max(Y1, other.Y1));
    }
}

internal readonly record struct RectInt(int X, int Y, int Width, int Height);
