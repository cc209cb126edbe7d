/*
 * Paints a material onto Revit elements, either face by face through Document.Paint or by writing
 * a material-typed parameter, and tallies what happened in an Outcome. PaintElements tries faces
 * first and the parameter second, Fallback reverses that order, and PaintReferences paints only
 * faces the user picked. Faces walks an element's solids, and TryPaint turns Revit's argument and
 * invalid-operation errors into a false result, so one refused face does not stop a batch.
 * Painting and parameter writes change the document, so callers run these inside an open Revit
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace JALLAVAN.Revit
{
    /// <summary>
    /// Paints a material onto real Revit geometry.
    ///
    /// Faces are painted with <see cref="Document.Paint(ElementId, Face, ElementId)"/>. A parameter
    /// write is offered as a fallback for elements whose faces cannot be painted.
    /// </summary>
    public static class Painter
    {
        /// <summary>
        /// Counters and lists filled in by one painting call, or by several Fallback calls that
        /// share it; Refused holds Describe strings.
        /// </summary>
        public sealed class Outcome
        {
            /// <summary>
            /// FacesPainted counts individual faces, ElementsPainted counts elements that got at
            /// least one face, and ParametersSet counts elements handled by a parameter write
            /// instead.
            /// </summary>
            public int FacesPainted { get; set; }
            public int ElementsPainted { get; set; }
            public int ParametersSet { get; set; }
            public int LayersSet { get; set; }

            /// <summary>Elements that had no paintable surface and no material parameter.</summary>
            public List<string> Refused { get; } = new();

            /// <summary>Names of the types used, each with whether it was newly made.</summary>
            public List<(string Name, bool Created)> Types { get; } = new();

            public List<string> Notes { get; } = new();

            /// <summary>
            /// Keeps the first occurrence only, compared by exact string equality, so repeating a
            /// message in a loop leaves one entry in first-seen order.
            /// </summary>
            public void Note(string text)
            {
                if (!Notes.Contains(text)) Notes.Add(text);
            }

            /// <summary>
            /// The first record for a name wins: calling with ("Brick", true) and later ("Brick",
            /// false) keeps Created as true.
            /// </summary>
            public void TypeUsed(string name, bool made)
            {
                if (!Types.Any(t => t.Name == name)) Types.Add((name, made));
            }
        }

        /// <summary>
        /// Null ids and element types are skipped without being refused. A wall with six faces that
        /// all paint adds 6 to FacesPainted and 1 to ElementsPainted; the parameter is tried only
        /// when no face paints. Ids are not de-duplicated, so a repeated id is painted and counted
        /// again.
        /// </summary>
        public static Outcome PaintElements(Document doc, IEnumerable<ElementId> ids, ElementId materialId)
        {
            var outcome = new Outcome();
            foreach (var id in ids)
            {
                var element = doc.GetElement(id);
                if (element is null || element is ElementType) continue;

                var faces = PaintFaces(doc, element, materialId);
                if (faces > 0)
                {
                    outcome.FacesPainted += faces;
                    outcome.ElementsPainted++;
                    continue;
                }
                if (SetMaterialParameter(element, materialId)) { outcome.ParametersSet++; continue; }
                outcome.Refused.Add(Describe(element));
            }
            return outcome;
        }

        /// <summary>
        /// Paints the faces the user picked explicitly.
        /// </summary>
        public static Outcome PaintReferences(Document doc, IEnumerable<Reference> picked, ElementId materialId)
        {
            var outcome = new Outcome();
            // Distinct elements, so two picked faces of one wall still count as one element.
            var painted = new HashSet<ElementId>();
            foreach (var reference in picked)
            {
                var element = doc.GetElement(reference);
                // Picks that resolve to no element or to non-face geometry, such as an edge, are
                // skipped without being listed as refused.
                if (element?.GetGeometryObjectFromReference(reference) is not Face face) continue;
                // Only ArgumentException is caught here; other exceptions from Paint propagate to
                // the caller. A refused face adds its element's description once per failed face.
                try
                {
                    doc.Paint(element.Id, face, materialId);
                    outcome.FacesPainted++;
                    painted.Add(element.Id);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { outcome.Refused.Add(Describe(element)); }
            }
            outcome.ElementsPainted = painted.Count;
            return outcome;
        }

        /// <summary>
        /// Parameter-first, paint-second.
        /// </summary>
        public static void Fallback(Document doc, Element element, ElementId materialId, Outcome outcome)
        {
            // A successful parameter write returns at once, so faces are painted only when no
            // writable material parameter exists or Set fails.
            if (SetMaterialParameter(element, materialId)) { outcome.ParametersSet++; return; }
            var faces = PaintFaces(doc, element, materialId);
            if (faces > 0) { outcome.FacesPainted += faces; outcome.ElementsPainted++; return; }
            outcome.Refused.Add(Describe(element));
        }

        /// <summary>
        /// Paints one face; a face Revit refuses is skipped instead of throwing.
        /// </summary>
        public static bool TryPaint(Document doc, ElementId element, Face face, ElementId materialId)
        {
            // Any exception other than these two propagates.
            try { doc.Paint(element, face, materialId); return true; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { return false; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Count calls TryPaint on every face rather than stopping at the first failure, and counts
        /// only the successes.
        /// </summary>
        private static int PaintFaces(Document doc, Element element, ElementId materialId) =>
            Faces(element).Count(face => TryPaint(doc, element.Id, face, materialId));

        public static IEnumerable<Face> Faces(Element element)
        {
            // ComputeReferences asks Revit to attach references to the returned faces; hidden
            // geometry is left out.
            var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
            // An element with no geometry yields an empty sequence, so PaintFaces returns 0 and
            // the caller falls back.
            return element.get_Geometry(options) is GeometryElement geometry ? Faces(geometry) : Enumerable.Empty<Face>();
        }

        /// <summary>
        /// Lazy walk over top-level solids only; geometry nested inside instances is not descended
        /// into, so such an element can yield no faces.
        /// </summary>
        private static IEnumerable<Face> Faces(GeometryElement geometry)
        {
            foreach (var obj in geometry)
            {
                if (obj is not Solid solid || solid.Faces.Size <= 0) continue;
                foreach (Face face in solid.Faces) yield return face;
            }
        }

        /// <summary>
        /// Candidates are writable ElementId parameters whose data type is a material reference.
        /// One named "Material", ignoring case, is preferred, otherwise the first candidate; false
        /// when none exists or Set fails.
        /// </summary>
        private static bool SetMaterialParameter(Element element, ElementId materialId)
        {
            var slots = element.Parameters.Cast<Parameter>()
                .Where(p => !p.IsReadOnly && p.StorageType == StorageType.ElementId
                            && p.Definition?.GetDataType() == SpecTypeId.Reference.Material);
            var parameter = slots.FirstOrDefault(p => string.Equals(p.Definition.Name, "Material", StringComparison.OrdinalIgnoreCase))
                            ?? slots.FirstOrDefault();
            return parameter is not null && parameter.Set(materialId);
        }

        /// <summary>
        /// Gives "Walls: Basic Wall" for a named element, or the category plus the id when the name
        /// is blank; an element without a category uses "Element".
        /// </summary>
        private static string Describe(Element element)
        {
            var category = element.Category?.Name ?? "Element";
            return string.IsNullOrWhiteSpace(element.Name) ? $"{category} {element.Id}" : $"{category}: {element.Name}";
        }
    }
}
