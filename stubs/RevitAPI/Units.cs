// Stand-in for Revit's API (RevitAPI.dll: unit and spec identifiers and unit conversion),
// written for running the add-in on this machine, where Revit cannot be had.
namespace Autodesk.Revit.DB;

/// <summary>An identifier of a unit or a data type, equal to another by its TypeId string.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) => TypeId = typeId;

    public string TypeId { get; }

    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();

    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class UnitTypeId
{
    public static ForgeTypeId Millimeters { get; } = new("stand-in.unit:millimeters");
    internal static ForgeTypeId Feet { get; } = new("stand-in.unit:feet");
    internal static ForgeTypeId Inches { get; } = new("stand-in.unit:inches");
    public static ForgeTypeId General { get; } = new("stand-in.unit:general");
}

public static class SpecTypeId
{
    public static ForgeTypeId Number { get; } = new("stand-in.spec:number");

    /// <summary>The data type of a text parameter.</summary>
    internal static ForgeTypeId Text { get; } = new("stand-in.spec:text");

    /// <summary>The data type of a cost parameter.</summary>
    internal static ForgeTypeId Currency { get; } = new("stand-in.spec:currency");

    public static class Reference
    {
        public static ForgeTypeId Material { get; } = new("stand-in.spec.reference:material");
    }
}

public static class UnitUtils
{
    /// <summary>Converts between length units; General converts only to itself, as is.</summary>
    public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
        currentUnitTypeId == desiredUnitTypeId
            ? value
            : value * FeetPer(currentUnitTypeId) / FeetPer(desiredUnitTypeId);

    internal static bool IsLength(ForgeTypeId unit) =>
        unit == UnitTypeId.Millimeters || unit == UnitTypeId.Feet || unit == UnitTypeId.Inches;

    static double FeetPer(ForgeTypeId unit) =>
        unit == UnitTypeId.Millimeters ? 1 / 304.8
        : unit == UnitTypeId.Feet ? 1
        : unit == UnitTypeId.Inches ? 1 / 12.0
        : throw new Exceptions.ArgumentException($"{unit?.TypeId} is not a length unit, so it cannot be converted to or from one.");
}
