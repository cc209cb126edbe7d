using System.Globalization;
using Autodesk.Revit.DB;

namespace JALLAVAN.Revit;

/// <summary>
/// A Hatch-format .pat file read into the SDK's own fill-pattern model,
/// which is the only way Revit will take one as a surface fill pattern.
///
/// The format is one pattern line per row:
///
///     angle, x-origin, y-origin, shift, offset [, dash, gap, ...]
///
/// with angle in degrees, offsets in millimetres, dash lengths measured
/// along the line and alternating draw/skip, a skip written negative. A
/// negative offset is read as its magnitude, with the shift negated to match.
/// </summary>
public static class PatFile
{
    /// <summary>
    /// Pattern files give lengths in millimetres, while Revit's internal unit is the foot, so every
    /// length is divided by this. For example, a 152.4 mm offset becomes 0.5 ft.
    /// </summary>
    private const double MillimetresPerFoot = 304.8;

    /// <summary>Reads a .pat file into a fill pattern Revit will accept.</summary>
    /// <exception cref="InvalidDataException">
    /// The file holds no usable pattern lines.
    /// </exception>
    public static FillPattern Read(string path, string name, FillPatternTarget target)
    {
        var grids = new List<FillGrid>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Lines are trimmed first, so an indented comment or header is still skipped.
            if (line.Length == 0 || line[0] == ';' || line[0] == '*')
            {
                continue; // Comment or empty, and `*` opens a named pattern.
            }
            var fields = line.Split(',');
            // A row needs angle, both origin coordinates, shift and offset before it can form a
            // grid. Dash values are optional.
            if (fields.Length < 5)
            {
                continue; // Not a pattern line.
            }
            var values = new double[fields.Length];
            var numeric = true;
            for (var i = 0; i < fields.Length; i++)
            {
                // The invariant culture keeps "1.5" parsing as one and a half on machines whose
                // locale uses a comma decimal separator. Splitting on commas already depends on
                // this.
                if (!double.TryParse(fields[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    numeric = false;
                    break;
                }
            }
            if (!numeric)
            {
                continue; // A pattern's title line, or a malformed row.
            }
            var grid = new FillGrid
            {
                Angle = values[0] * Math.PI / 180.0,
                Origin = new UV(values[1] / MillimetresPerFoot, values[2] / MillimetresPerFoot),
                Shift = values[3] / MillimetresPerFoot,
                Offset = values[4] / MillimetresPerFoot
            };
            // A zero spacing between parallel lines has no finite repeat. The check runs on the
            // converted value, so anything under about 0.0003 mm is dropped as well.
            if (Math.Abs(grid.Offset) < 1e-9)
            {
                continue; // Zero offset is a degenerate repeat interval.
            }
            // Negating offset and shift together describes the same family of lines, so only the
            // sign convention changes.
            if (grid.Offset < 0)
            {
                grid.Offset = -grid.Offset;
                grid.Shift = -grid.Shift;
            }
            var segments = new List<double>();
            for (var i = 5; i < values.Length; i++)
            {
                // A gap is written negative; Revit takes every segment as a positive length.
                segments.Add(Math.Abs(values[i]) / MillimetresPerFoot);
            }
            // With no dash values the line stays continuous. SetSegments is only called when there
            // is at least one segment.
            if (segments.Count > 0)
            {
                grid.SetSegments(segments);
            }
            grids.Add(grid);
        }
        // Files made only of comments or headers end up here rather than producing an empty
        // pattern.
        if (grids.Count == 0)
        {
            throw new InvalidDataException($"No usable pattern lines were found in {Path.GetFileName(path)}.");
        }
        var pattern = new FillPattern(name, target, FillPatternHostOrientation.ToView);
        pattern.SetFillGrids(grids);
        return pattern;
    }

    /// <summary>
    /// Creates a fill pattern element for the file, replacing one of the same
    /// name so a re-import updates it instead of accumulating duplicates.
    /// </summary>
    public static FillPatternElement CreateOrReplace(
        Document doc, string path, string name, FillPatternTarget target)
    {
        var existing = FillPatternElement.GetFillPatternElementByName(doc, target, name);
        // The file is parsed before anything is touched, so an unreadable file throws without
        // altering an existing element.
        var pattern = Read(path, name, target);
        if (existing != null)
        {
            existing.SetFillPattern(pattern);
            return existing;
        }
        return FillPatternElement.Create(doc, pattern);
    }
}
