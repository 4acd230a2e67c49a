using System.IO;
using System.Text.Json;

namespace SheetExplorer.Services
{
    /// <summary>
    /// Persists the visual map's custom node layout and last camera position
    /// in a local visual-layout.json file.
    /// </summary>
    public static class VisualMapLayoutStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SheetExplorer",
            "visual-layout.json");

        /// <summary>
        /// Keys compare case-insensitively, so "Ops" and "ops" address the same node.
        /// </summary>
        public static Dictionary<string, PointDto> Positions { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
        public static double Zoom { get; private set; } = 1.0;
        public static double PadX { get; private set; } = 420;
        public static double PadY { get; private set; } = 360;
        public static double ScrollX { get; private set; }
        public static double ScrollY { get; private set; }
        public static bool HasCamera { get; private set; }
        /// <summary>
        /// True once the user has positioned a node, zoomed the canvas, or saved a
        /// camera snapshot. Cleared by <see cref="Reset"/>.
        /// </summary>
        public static bool HasCustomLayout { get; private set; }

        /// <summary>Absolute path of the visual-layout.json file, for diagnostics / support.</summary>
        public static string FileLocation => FilePath;

        public sealed class PointDto
        {
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Reads visual-layout.json, if any, before the map is first built. Pads and scroll
        /// offsets missing from an older file keep their defaults; a missing or unreadable file
        /// leaves the default layout.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var dto = JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(FilePath), JsonOptions);
                if (dto is null) return;
                Positions = new Dictionary<string, PointDto>(dto.Positions ?? new(), StringComparer.OrdinalIgnoreCase);
                Zoom = Math.Clamp(dto.Zoom, 0.15, 2.4);
                PadX = dto.PadX ?? PadX;
                PadY = dto.PadY ?? PadY;
                ScrollX = dto.ScrollX ?? 0;
                ScrollY = dto.ScrollY ?? 0;
                HasCamera = dto.HasCamera;
                HasCustomLayout = Positions.Count > 0 || HasCamera || Math.Abs(Zoom - 1.0) > 0.01;
            }
            catch
            {
                // A damaged file only costs the saved layout.
            }
        }

        public static void SavePosition(string key, double x, double y)
        {
            // Blank keys are ignored and nothing is written to disk for them.
            if (string.IsNullOrWhiteSpace(key)) return;
            Positions[key] = new PointDto { X = x, Y = y };
            HasCustomLayout = true;
            Save();
        }

        /// <summary>
        /// Sets HasCustomLayout even when the sequence is empty or every key is blank.
        /// </summary>
        public static void SavePositions(IEnumerable<(string Key, double X, double Y)> points)
        {
            ApplyPositions(points);
            HasCustomLayout = true;
            Save();
        }

        /// Persist all positions + camera atomically (one file write).
        public static void SaveSnapshot(IEnumerable<(string Key, double X, double Y)>? points, double zoom, double padX, double padY, double scrollX, double scrollY)
        {
            // Null points keep the existing positions; given points merge into them rather than
            // replacing the set.
            if (points != null) ApplyPositions(points);
            // Zoom is clamped to 0.15..2.4 here and in every other zoom setter.
            Zoom = Math.Clamp(zoom, 0.15, 2.4);
            PadX = padX;
            PadY = padY;
            ScrollX = scrollX;
            ScrollY = scrollY;
            HasCamera = true;
            // HasCamera was just set, so this always evaluates to true.
            HasCustomLayout = Positions.Count > 0 || HasCamera || Math.Abs(Zoom - 1.0) > 0.01;
            Save();
        }

        /// In-memory only (during a pinch gesture). Call SaveZoom at gesture end.
        public static void SetZoomInMemory(double zoom) => Zoom = Math.Clamp(zoom, 0.15, 2.4);

        public static void SaveZoom(double zoom)
        {
            Zoom = Math.Clamp(zoom, 0.15, 2.4);
            HasCustomLayout = true;
            Save();
        }

        /// <summary>Wipe persisted workspace positions, zoom, and camera, returning the map to its default auto-layout. Used by the visual map's Reset action.</summary>
        public static void Reset()
        {
            Positions = new Dictionary<string, PointDto>(StringComparer.OrdinalIgnoreCase);
            Zoom = 1.0;
            PadX = 420;
            PadY = 360;
            ScrollX = 0;
            ScrollY = 0;
            HasCamera = false;
            HasCustomLayout = false;
            // Deleting the file keeps a later load from bringing back the old layout; a failed
            // delete is ignored and state stays reset in memory.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch { }
        }

        public static bool TryGet(string key, out PointDto point)
        {
            // On a miss, point is a fresh (0,0) instance, never null, so callers must check the
            // return value.
            if (Positions.TryGetValue(key, out var p))
            {
                point = p;
                return true;
            }
            point = new PointDto();
            return false;
        }

        private static void ApplyPositions(IEnumerable<(string Key, double X, double Y)> points)
        {
            foreach (var (key, x, y) in points)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                Positions[key] = new PointDto { X = x, Y = y };
            }
        }

        /// <summary>
        /// Positions is serialized directly, so the file always mirrors the live dictionary.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var dto = new LayoutDto
                {
                    Zoom = Zoom,
                    PadX = PadX,
                    PadY = PadY,
                    ScrollX = ScrollX,
                    ScrollY = ScrollY,
                    HasCamera = HasCamera,
                    Positions = Positions
                };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(dto, JsonOptions));
            }
            catch
            {
                // Persistence is best-effort; never fail the UI thread.
            }
        }

        private sealed class LayoutDto
        {
            public double Zoom { get; set; } = 1.0;
            public double? PadX { get; set; }
            public double? PadY { get; set; }
            public double? ScrollX { get; set; }
            public double? ScrollY { get; set; }
            public bool HasCamera { get; set; }
            public Dictionary<string, PointDto> Positions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
