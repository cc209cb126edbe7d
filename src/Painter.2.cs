using Autodesk.Revit.DB;

namespace JALLAVAN.Revit;

/// <summary>
/// Writes a material into the model.
///
/// Faces are painted with <see cref="Document.Paint"/>; elements that expose no paintable
/// faces fall back to their material parameter.
/// </summary>
public static class Painter
{
    /// <summary>Painted by element, for a selection of elements.</summary>
    public static Outcome PaintElements(Document doc, IEnumerable<ElementId> ids, ElementId materialId)
    {
        var outcome = new Outcome();

        foreach (ElementId id in ids)
        {
            Element? element = doc.GetElement(id);
            // Types are skipped because painting one would change every instance.
            if (element is null || element is ElementType)
            {
                continue;
            }

            // Face painting is tried first; the parameter is used only when no face took the
            // paint.
            int painted = PaintFaces(doc, element, materialId);
            if (painted > 0)
            {
                outcome.FacesPainted += painted;
                outcome.ElementsPainted++;
            }
            else if (SetMaterialParameter(element, materialId))
            {
                // Some elements expose no paintable faces but do take the parameter.
                outcome.ParametersSet++;
            }
            else
            {
                outcome.Refused.Add(Describe(element));
            }
        }

        return outcome;
    }

    /// <summary>Painted by face, for a surface picked in a view.</summary>
    public static Outcome PaintReferences(
        Document doc,
        IEnumerable<Reference> picked,
        ElementId materialId)
    {
        var outcome = new Outcome();
        var elements = new HashSet<ElementId>();

        foreach (Reference reference in picked)
        {
            Element? element = doc.GetElement(reference);
            // Non-face picks, such as edges, are skipped silently and are not reported as refused.
            if (element?.GetGeometryObjectFromReference(reference) is not Face face)
            {
                continue;
            }

            try
            {
                doc.Paint(element.Id, face, materialId);
                outcome.FacesPainted++;
                elements.Add(element.Id);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                outcome.Refused.Add(Describe(element));
            }
        }

        // Counts distinct elements, so three faces on one wall report one element.
        outcome.ElementsPainted = elements.Count;
        return outcome;
    }

    // ------------------------------------------------------------------ internals

    private static int PaintFaces(Document doc, Element element, ElementId materialId)
    {
        // ComputeReferences gives us face references; without them Paint is impossible.
        var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
        // Null geometry yields 0 painted faces, so the caller falls back to the parameter.
        GeometryElement? geometry = element.get_Geometry(options);
        if (geometry is null)
        {
            return 0;
        }

        int painted = 0;
        foreach (Face face in Faces(geometry))
        {
            try
            {
                doc.Paint(element.Id, face, materialId);
                painted++;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // This face rejects painting. The rest still count.
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
            }
        }
        return painted;
    }

    private static IEnumerable<Face> Faces(GeometryElement geometry)
    {
        foreach (GeometryObject obj in geometry)
        {
            // Only top-level solids are walked; faces inside geometry instances are not reached.
            if (obj is Solid solid && solid.Faces.Size > 0)
            {
                foreach (Face face in solid.Faces)
                {
                    yield return face;
                }
            }
        }
    }

    /// <summary>Writes the material-type parameter. Some families name it differently, hence two lookups.</summary>
    private static bool SetMaterialParameter(Element element, ElementId materialId)
    {
        // Kept lazy, so the query is evaluated again for each FirstOrDefault.
        IEnumerable<Parameter> candidates = element.Parameters
            .Cast<Parameter>()
            .Where(p => !p.IsReadOnly
                     && p.StorageType == StorageType.ElementId
                     && p.Definition?.GetDataType() == SpecTypeId.Reference.Material);

        // Prefer the parameter named "Material"; otherwise take any other parameter
        // carrying the material type.
        Parameter? target = candidates.FirstOrDefault(
            p => string.Equals(p.Definition.Name, "Material", StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault();

        // Set returns false when Revit rejects the value, which counts as refused.
        return target is not null && target.Set(materialId);
    }

    private static string Describe(Element element)
    {
        string? category = element.Category?.Name;
        return string.IsNullOrWhiteSpace(element.Name)
            ? $"{category ?? "Element"} {element.Id}"
            : $"{category ?? "Element"}: {element.Name}";
    }

    /// <summary>What happened, phrased so a non-developer can act on it.</summary>
    public sealed class Outcome
    {
        public int FacesPainted { get; set; }
        public int ElementsPainted { get; set; }
        public int ParametersSet { get; set; }

        /// <summary>Element names that could not take a material.</summary>
        public List<string> Refused { get; } = new();
    }
}
