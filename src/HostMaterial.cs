using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace JALLAVAN.Revit;

/// <summary>
/// Where a material goes on a host. A host with a layered type gets the material as a layer,
/// through a type that carries it; anything else is painted or handed to the fallback.
/// </summary>
public static class HostMaterial
{
	/// <summary>
	/// Apply to whole elements: a host gets the material on the layer of its default side;
	/// what cannot take it as a layer goes to the fallback.
	/// </summary>
	public static Painter.Outcome AssignElements(Document doc,
		IEnumerable<ElementId> ids, Autodesk.Revit.DB.Material material)
	{
		var outcome = new Painter.Outcome();
		// One replacement type per host type and layer.
		var made = new Dictionary<(ElementId Host, int Layer), ElementId>();
		foreach (var id in ids)
		{
			var element = doc.GetElement(id);
			// Missing elements and types themselves are skipped. Only instances are assigned.
			if (element == null || element is ElementType) continue;
			// Non-hosts, and hosts whose layer could not be set, fall through to painting.
			if (element is not HostObject host || !Assign(doc, host, Side.Seen, null, material, made, outcome))
				Painter.Fallback(doc, element, material.Id, outcome);
		}
		return outcome;
	}

	/// <summary>
	/// Apply to faces chosen in the model: the first face clicked on a host sets the layer on
	/// the side it belongs to. Further faces of a host already re-typed lose their paint; other
	/// faces are painted.
	/// </summary>
	public static Painter.Outcome AssignReferences(Document doc,
		IEnumerable<Reference> picked, Autodesk.Revit.DB.Material material)
	{
		var outcome = new Painter.Outcome();
		var made = new Dictionary<(ElementId Host, int Layer), ElementId>();
		// These are the hosts whose layer was set in this call. Later picks on them only clear
		// paint.
		var touched = new HashSet<ElementId>();
		foreach (var reference in picked)
		{
			var element = doc.GetElement(reference);
			if (element == null) continue;
			var face = element.GetGeometryObjectFromReference(reference) as Face;
			// A host's first pick that Assign refuses is painted like any other element.
			if (element is HostObject host && !touched.Contains(host.Id))
			{
				if (Assign(doc, host, SideOf(doc, host, reference), face, material, made, outcome))
				{
					touched.Add(host.Id);
					continue;
				}
			}
			// A host already re-typed through a sibling face keeps only its layer.
			else if (touched.Contains(element.Id)) { RemovePaint(doc, element, face); continue; }
			if (face != null && Painter.TryPaint(doc, element.Id, face, material.Id))
			{
				outcome.FacesPainted++;
				outcome.ElementsPainted++;
			}
			else Painter.Fallback(doc, element, material.Id, outcome);
		}
		return outcome;
	}

	private static bool Assign(Document doc, HostObject host, Side side,
		Face? picked, Autodesk.Revit.DB.Material material,
		Dictionary<(ElementId Host, int Layer), ElementId> made, Painter.Outcome outcome)
	{
		// A host whose type has no compound structure returns false, and the caller paints it
		// instead.
		if (doc.GetElement(host.GetTypeId()) is not HostObjAttributes type) return false;
		var structure = type.GetCompoundStructure();
		if (structure == null || structure.LayerCount == 0) return false;
		int layer = LayerFor(host, structure, side);
		// A structure with no layer that owns a face returns false as well.
		if (layer < 0) return false;

		// Paint is cleared before the type check. A face painted over a layer that already holds
		// the material is therefore cleaned as well.
		if (picked != null) RemovePaint(doc, host, picked);
		else foreach (var face in SeenFaces(doc, host, structure, layer)) RemovePaint(doc, host, face);

		if (structure.GetMaterialId(layer) == material.Id)
		{
			outcome.LayersSet++;
			outcome.Note(Describe(host) + " was already " + material.Name + ".");
			return true;
		}
		try
		{
			if (!made.TryGetValue((type.Id, layer), out var typeId))
			{
				typeId = TypeWith(doc, type, structure, layer, material, outcome).Id;
				made[(type.Id, layer)] = typeId;
			}
			host.ChangeTypeId(typeId);
			outcome.LayersSet++;
			return true;
		}
		catch (Autodesk.Revit.Exceptions.ArgumentException e)
		{
			outcome.Note(Describe(host) + ": Revit refused the new layer (" +
				e.Message + "); painted instead.");
			return false;
		}
		catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
		{
			outcome.Note(Describe(host) + ": Revit refused the new layer (" +
				e.Message + "); painted instead.");
			return false;
		}
	}

	/// A type like the host's with the material on that layer, named "<Type> · <Material>".
	/// A type of that name with the same structure is reused; otherwise the host's type is
	/// duplicated under a free name.
	private static HostObjAttributes TypeWith(Document doc, HostObjAttributes type,
		CompoundStructure structure, int layer,
		Autodesk.Revit.DB.Material material, Painter.Outcome outcome)
	{
		// GetCompoundStructure returns a copy. The change stays off the type until
		// SetCompoundStructure runs on the duplicate.
		var wanted = type.GetCompoundStructure();
		wanted.SetMaterialId(layer, material.Id);
		// BaseName strips an earlier suffix. Example: "Wall A · Oak" given Slate becomes "Wall A ·
		// Slate", not "Wall A · Oak · Slate".
		var name = BaseName(type.Name) + " · " + material.Name;

		// Types of the same class and family as the host's.
		var siblings = new FilteredElementCollector(doc).OfClass(type.GetType()).Cast<HostObjAttributes>()
			.Where(t => t.FamilyName == type.FamilyName).ToList();

		// A sibling named "name" or "name (n)" with an identical structure is reused, even if it
		// was made by an earlier call.
		if (siblings.FirstOrDefault(t => (t.Name == name || t.Name.StartsWith(name + " (", StringComparison.Ordinal)) &&
			Same(t.GetCompoundStructure(), wanted)) is { } existing)
		{
			outcome.TypeUsed(existing.Name, false);
			return existing;
		}

		var taken = new HashSet<string>(siblings.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
		var unique = name;
		// Names are compared ignoring case. If "Wall A · Slate" is taken, the loop tries "Wall A ·
		// Slate (2)", then "(3)", and so on.
		for (int n = 2; taken.Contains(unique); n++) unique = $"{name} ({n})";

		var made = (HostObjAttributes)type.Duplicate(unique);
		made.SetCompoundStructure(wanted);
		outcome.TypeUsed(made.Name, true);
		return made;
	}

	private static string BaseName(string name)
	{
		var cut = name.IndexOf(" · ", StringComparison.Ordinal);
		// A name beginning with " · " gives a cut of 0, so it is kept whole.
		return cut > 0 ? name[..cut] : name;
	}

	private static bool Same(CompoundStructure? a, CompoundStructure b)
	{
		if (a == null || a.LayerCount != b.LayerCount) return false;
		var x = a.GetLayers();
		var y = b.GetLayers();
		// Layers are compared by position, so the same layers in another order count as different.
		for (int i = 0; i < x.Count; i++)
			if (x[i].MaterialId != y[i].MaterialId || x[i].Function != y[i].Function ||
				Math.Abs(x[i].Width - y[i].Width) > 1e-9) return false;
		return true;
	}

	private enum Side { Seen, Exterior, Interior }

	/// The layer a click on this side is answering for: the exterior or top side takes the
	/// first layer with a face, the interior or bottom side the last.
	private static int LayerFor(HostObject host, CompoundStructure structure, Side side)
	{
		var layers = structure.GetLayers();
		// Membranes and zero-width layers own no face.
		var real = Enumerable.Range(0, layers.Count)
			.Where(i => layers[i].Function != MaterialFunctionAssignment.Membrane && layers[i].Width > 0)
			.ToList();
		if (real.Count == 0) return -1;
		bool ceiling = host is Ceiling;
		// The layer is chosen from the real layers only. For example, with [membrane, brick,
		// block], Exterior gives 1 and Interior gives 2.
		return side switch
		{
			Side.Exterior => real.First(),
			Side.Interior => real.Last(),
			// Side unknown: a ceiling is seen from below, so its last layer; anything else its first.
			_ => ceiling ? real.Last() : real.First(),
		};
	}

	/// A wall is told apart by its side faces, other hosts by their top and bottom faces. Faces
	/// are compared through their stable references.
	private static Side SideOf(Document doc, HostObject host, Reference picked)
	{
		// References from separate queries are matched by their stable strings.
		var mark = picked.ConvertToStableRepresentation(doc);
		bool Is(IEnumerable<Reference> faces) => faces.Any(f => f.ConvertToStableRepresentation(doc) == mark);
		try
		{
			if (host is Wall)
			{
				if (Is(HostObjectUtils.GetSideFaces(host, ShellLayerType.Exterior))) return Side.Exterior;
				if (Is(HostObjectUtils.GetSideFaces(host, ShellLayerType.Interior))) return Side.Interior;
				// A wall face on neither side, such as an end or the top, counts as unknown.
				return Side.Seen;
			}
			if (Is(HostObjectUtils.GetTopFaces(host))) return Side.Exterior;
			if (Is(HostObjectUtils.GetBottomFaces(host))) return Side.Interior;
		}
		catch (Autodesk.Revit.Exceptions.ArgumentException)
		{
		}
		// A host that has no such faces, or that throws ArgumentException, counts as unknown.
		return Side.Seen;
	}

	/// The faces that show the layer: every face when the type has a single layer with a face;
	/// otherwise the exterior or top faces when no such layer lies before it, else the interior
	/// or bottom ones.
	private static IEnumerable<Face> SeenFaces(Document doc, HostObject host,
		CompoundStructure structure, int layer)
	{
		IList<Reference> faces;
		try
		{
			if (structure.GetLayers().Count(l => l.Function != MaterialFunctionAssignment.Membrane && l.Width > 0) == 1)
				return Painter.Faces(host).ToList();
			// Exterior is chosen when every layer before the chosen one is a membrane or has zero
			// width. Example: [membrane, brick, block] with layer 1 gives exterior.
			bool exterior = structure.GetLayers().Take(layer).All(
				l => l.Function == MaterialFunctionAssignment.Membrane || l.Width <= 0);
			faces = host is Wall
				? HostObjectUtils.GetSideFaces(host, exterior ? ShellLayerType.Exterior : ShellLayerType.Interior)
				: exterior ? HostObjectUtils.GetTopFaces(host) : HostObjectUtils.GetBottomFaces(host);
		}
		catch (Autodesk.Revit.Exceptions.ArgumentException)
		{
			return Enumerable.Empty<Face>();
		}
		// References that do not resolve to a Face are dropped.
		return faces.Select(r => host.GetGeometryObjectFromReference(r)).OfType<Face>().ToList();
	}

	/// Paint on a face outlasts a change of type and would keep the old material on that face,
	/// so it is removed.
	private static void RemovePaint(Document doc, Element element, Face? face)
	{
		if (face == null) return;
		try { if (doc.IsPainted(element.Id, face)) doc.RemovePaint(element.Id, face); }
		catch (Autodesk.Revit.Exceptions.ArgumentException) { }
	}

	private static string Describe(Element element)
	{
		var kind = element.Category?.Name ?? "Element";
		// Unnamed elements are described by category and id.
		return string.IsNullOrWhiteSpace(element.Name) ? $"{kind} {element.Id}" : kind + " " + element.Name;
	}
}
