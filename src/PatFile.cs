/*
 * Builds Revit fill patterns from .pat text, treating lengths as millimetres and converting them
 * to feet. Read turns each all-numeric line of at least five fields into a FillGrid, converting
 * the angle from degrees to radians, and hands the dash list to Apply. Apply folds the dashes into
 * alternating dash and gap runs that start with a dash, shifting the grid origin along the line to
 * compensate. CreateOrReplace writes the pattern into an element found by name and target or makes
 * a new one. Refresh rewrites an element only when Same finds the grids differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace JALLAVAN.Revit
{
    /// <summary>
    /// Writes Revit fill-pattern elements from Autodesk .pat files.
    /// </summary>
    public static class PatFile
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so every .pat millimetre value is divided by
        /// this.
        /// </summary>
        private const double MillimetresPerFoot = 304.8;
        private const double DotFeet = 0.8 / MillimetresPerFoot; // 0.8 mm, the .pat convention for a dot

        /// <summary>Reads the pattern lines of a .pat file; header and comment lines are skipped.</summary>
        public static FillPattern Read(string path, string name, FillPatternTarget target)
        {
            var grids = new List<FillGrid>();
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                // Lines starting with '*' (pattern headers) or ';' (comments) carry no grid data.
                if (line.Length == 0 || line[0] == ';' || line[0] == '*') continue;

                var fields = line.Split(',');
                // A grid line needs at least angle, origin x, origin y, shift and offset; any
                // further fields are dash lengths.
                if (fields.Length < 5) continue;

                var numbers = new double[fields.Length];
                var allNumeric = true;
                for (var i = 0; i < fields.Length; i++)
                {
                    // Invariant culture makes '.' the decimal separator on any machine locale; one
                    // unparsable field drops the whole line.
                    if (!double.TryParse(fields[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    {
                        allNumeric = false;
                        break;
                    }
                }
                if (!allNumeric) continue;

                // For "45, 0,0, 0,3.175" this gives Angle π/4, Origin (0, 0), Shift 0 and Offset
                // 3.175 / 304.8 ≈ 0.0104 ft.
                var grid = new FillGrid
                {
                    Angle = numbers[0] * Math.PI / 180.0,
                    Origin = new UV(numbers[1] / MillimetresPerFoot, numbers[2] / MillimetresPerFoot),
                    Shift = numbers[3] / MillimetresPerFoot,
                    Offset = numbers[4] / MillimetresPerFoot
                };

                // Revit has no zero-offset hatch line, so such a line is skipped.
                if (Math.Abs(grid.Offset) < 1e-9) continue;

                // Negating offset and shift together reverses the spacing vector as a whole, which
                // describes the same family of parallel lines with a positive offset.
                if (grid.Offset < 0) { grid.Offset = -grid.Offset; grid.Shift = -grid.Shift; }
                var dashes = new List<double>();
                for (var i = 5; i < numbers.Length; i++) dashes.Add(numbers[i] / MillimetresPerFoot);

                Apply(grid, dashes);
                grids.Add(grid);
            }

            // A file whose lines were all headers, comments or unusable produces no pattern at
            // all.
            if (grids.Count == 0) throw new InvalidDataException("No usable pattern lines were found in " + Path.GetFileName(path) + ".");

            // The pattern is oriented to the view.
            var pattern = new FillPattern(name, target, FillPatternHostOrientation.ToView);
            pattern.SetFillGrids(grids);
            return pattern;
        }

        /// <summary>
        /// Folds a .pat dash list into alternating runs that start with a dash, moving the grid
        /// origin along the line to make up for a leading gap or a trailing dash.
        /// </summary>
        public static void Apply(FillGrid grid, IReadOnlyList<double> pat)
        {
            // A positive value is a dash, a negative one a gap and zero a dot. Neighbouring runs
            // of the same kind are merged, so dashes 5 and 0 (a dot) become one dash of 5.8 mm, in
            // feet.
            var runs = new List<(bool Line, double Length)>();
            foreach (var dash in pat)
            {
                bool line;
                double length;
                if (dash > 0) { line = true; length = dash; }
                else if (dash < 0) { line = false; length = -dash; }
                else { line = true; length = DotFeet; } // a dot, rendered as a dash of its own diameter

                if (runs.Count > 0 && runs[runs.Count - 1].Line == line)
                    runs[runs.Count - 1] = (line, runs[runs.Count - 1].Length + length);
                else
                    runs.Add((line, length));
            }

            // Unit vector along the hatch line, used to slide the origin by a signed distance.
            var along = new UV(Math.Cos(grid.Angle), Math.Sin(grid.Angle));
            var leading = 0.0;
            // A leading gap is moved to the end and the origin slides forward by its length. For
            // [-2, 5, -3] the runs become [dash 5, gap 5] with the origin moved 2 along, so dashes
            // still fall at 2 to 7, 12 to 17 and so on.
            if (runs.Count > 1 && !runs[0].Line)
            {
                leading = runs[0].Length;
                var gap = runs[0].Length;
                runs.RemoveAt(0);
                if (!runs[runs.Count - 1].Line)
                    runs[runs.Count - 1] = (false, runs[runs.Count - 1].Length + gap);
                else
                    runs.Add((false, gap));
            }
            // A trailing dash is joined onto the first dash and the origin slides back by its
            // length. For [5, -3, 2] the runs become [dash 7, gap 3] starting 2 earlier, matching
            // the original continuous dash from 8 to 15.
            if (runs.Count > 1 && runs[runs.Count - 1].Line)
            {
                var trailing = runs[runs.Count - 1].Length;
                runs.RemoveAt(runs.Count - 1);
                runs[0] = (true, runs[0].Length + trailing);
                leading -= trailing;
            }
            if (Math.Abs(leading) > 0)
                grid.Origin = new UV(grid.Origin.U + along.U * leading, grid.Origin.V + along.V * leading);

            // A lone run, or an empty dash list, gets no segments, which Revit draws as an
            // unbroken line.
            if (runs.Count < 2) { grid.SetSegments(new List<double>()); return; }
            // After the two adjustments the runs alternate, starting with a dash and ending with a
            // gap, so this list has an even length.
            grid.SetSegments(runs.Select(r => r.Length).ToList());
        }

        /// <summary>
        /// Rewrites an existing element from the file rather than creating a second one, so a rerun
        /// with an edited .pat changes the pattern without renaming types or orphaning elements.
        /// </summary>
        public static bool Refresh(FillPatternElement element, string path, FillPatternTarget target)
        {
            // The element keeps its current name; only the grids come from the file.
            var current = element.GetFillPattern();
            var next = Read(path, current.Name, target);
            // Returns false without writing when the file produces the same grids within
            // tolerance.
            if (Same(current, next)) return false;

            element.SetFillPattern(next);
            return true;
        }

        /// <summary>
        /// Grids are compared pairwise in stored order, so the same grids in a different order
        /// count as a change.
        /// </summary>
        private static bool Same(FillPattern a, FillPattern b)
        {
            var ag = a.GetFillGrids();
            var bg = b.GetFillGrids();
            if (ag.Count != bg.Count) return false;
            for (var i = 0; i < ag.Count; i++)
            {
                var x = ag[i];
                var y = bg[i];
                var xs = x.GetSegments();
                var ys = y.GetSegments();
                if (!Same(x.Angle, y.Angle) || !Same(x.Offset, y.Offset) || !Same(x.Shift, y.Shift)
                    || !Same(x.Origin.U, y.Origin.U) || !Same(x.Origin.V, y.Origin.V) || xs.Count != ys.Count
                    || xs.Where((s, k) => !Same(s, ys[k])).Any()) return false;
            }
            return true;
        }

        /// <summary>
        /// Read runs before any write, so an unreadable file throws before an existing element is
        /// touched. An existing element is overwritten in place, keeping its id.
        /// </summary>
        public static FillPatternElement CreateOrReplace(Document doc, string path, string name, FillPatternTarget target)
        {
            var existing = FillPatternElement.GetFillPatternElementByName(doc, target, name);
            var pattern = Read(path, name, target);
            if (existing is not null)
            {
                existing.SetFillPattern(pattern);
                return existing;
            }
            return FillPatternElement.Create(doc, pattern);
        }

        /// <summary>
        /// Tolerance of 1e-7 in the stored units: feet for lengths, radians for angles.
        /// </summary>
        internal static bool Same(double x, double y) => Math.Abs(x - y) < 1e-7;
    }
}
