// Stand-in for the Revit API's model classes (Revit is a host program and is not available here).
// Only the members the add-in calls, plus constructors and settable properties so that a caller
// can build a small model in memory and add it to a Document.

namespace Autodesk.Revit.DB;

public sealed class ElementId : IEquatable<ElementId>
{
    public ElementId(long value) { Value = value; }
    public long Value { get; }
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
}

public class Element
{
    public ElementId Id { get; internal set; } = new(-1);
    public string Name { get; set; } = "";
    public Category? Category { get; set; }
    public ElementId? LevelId { get; set; }
    /// <summary>The model-space box returned for every view.</summary>
    public BoundingBoxXYZ? Box { get; set; }
    public Dictionary<BuiltInParameter, Parameter> Parameters { get; } = new();

    public BoundingBoxXYZ? get_BoundingBox(View? view) => Box;
    public Parameter? get_Parameter(BuiltInParameter parameter) => Parameters.GetValueOrDefault(parameter);
}

public sealed class Category
{
    public ElementId Id { get; set; } = new(-1);
    public string Name { get; set; } = "";
    public CategoryType CategoryType => CategoryType.Model;
}

public enum CategoryType { Model }

public enum BuiltInCategory
{
    OST_Walls = -2000100, OST_Windows, OST_Doors, OST_Floors, OST_Roofs, OST_Rooms,
    OST_StructuralFraming, OST_StructuralColumns, OST_Columns, OST_StructuralFoundation,
    OST_Furniture, OST_FurnitureSystems, OST_Casework, OST_MechanicalEquipment,
    OST_PlumbingFixtures, OST_ElectricalEquipment, OST_SpecialityEquipment, OST_Stairs,
    OST_Ramps, OST_Ceilings, OST_CurtainWallPanels, OST_CurtainWallMullions,
}

public enum BuiltInParameter { HOST_AREA_COMPUTED, HOST_VOLUME_COMPUTED, CURVE_ELEM_LENGTH, HOST_PERIMETER_COMPUTED }

public enum StorageType { Double }

/// <summary>A parameter holding a number in Revit's internal units.</summary>
public sealed class Parameter
{
    private readonly double _value;
    public Parameter(double value) { _value = value; }
    public bool HasValue => true;
    public StorageType StorageType => StorageType.Double;
    public double AsDouble() => _value;
}

public sealed class Level : Element
{
    /// <summary>Elevation in feet.</summary>
    public double Elevation { get; set; }
}

public sealed class ProjectInfo : Element
{
    public string Number { get; set; } = "";
}

public sealed class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

/// <summary>A rigid transform: a rotation (the basis vectors) followed by a translation; scaling is not modelled.</summary>
public sealed class Transform
{
    private readonly XYZ _origin, _x, _y, _z;
    private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { _origin = origin; _x = x; _y = y; _z = z; }
    public static Transform CreateTranslation(XYZ vector) => new(vector, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));

    /// <summary>A rotation by angle (radians) about a unit axis through the origin (Rodrigues' formula).</summary>
    public static Transform CreateRotation(XYZ axis, double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        XYZ Rotate(XYZ v)
        {
            double d = (axis.X * v.X + axis.Y * v.Y + axis.Z * v.Z) * (1 - c);
            return new XYZ(
                v.X * c + (axis.Y * v.Z - axis.Z * v.Y) * s + axis.X * d,
                v.Y * c + (axis.Z * v.X - axis.X * v.Z) * s + axis.Y * d,
                v.Z * c + (axis.X * v.Y - axis.Y * v.X) * s + axis.Z * d);
        }
        return new(new XYZ(0, 0, 0), Rotate(new XYZ(1, 0, 0)), Rotate(new XYZ(0, 1, 0)), Rotate(new XYZ(0, 0, 1)));
    }

    // The basis is orthonormal, so the inverse rotation is its transpose.
    public Transform Inverse
    {
        get
        {
            var x = new XYZ(_x.X, _y.X, _z.X);
            var y = new XYZ(_x.Y, _y.Y, _z.Y);
            var z = new XYZ(_x.Z, _y.Z, _z.Z);
            var o = new Transform(new XYZ(0, 0, 0), x, y, z).OfPoint(_origin);
            return new(new XYZ(-o.X, -o.Y, -o.Z), x, y, z);
        }
    }

    public XYZ OfPoint(XYZ p) => new(
        _origin.X + p.X * _x.X + p.Y * _y.X + p.Z * _z.X,
        _origin.Y + p.X * _x.Y + p.Y * _y.Y + p.Z * _z.Y,
        _origin.Z + p.X * _x.Z + p.Y * _y.Z + p.Z * _z.Z);
}

/// <summary>A box whose Min and Max are given in the coordinates of Transform.</summary>
public sealed class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = new(0, 0, 0);
    public XYZ Max { get; set; } = new(0, 0, 0);
    public Transform Transform { get; set; } = Transform.CreateTranslation(new XYZ(0, 0, 0));
}

public enum ViewType
{
    FloorPlan, CeilingPlan, EngineeringPlan, AreaPlan, Elevation, Section, Detail, DraftingView,
    ThreeD, Schedule, ColumnSchedule, PanelSchedule,
}

public class View : Element
{
    public ViewType ViewType { get; set; }
    public int Scale { get; set; }
    public bool CropBoxActive { get; set; }
    public BoundingBoxXYZ CropBox { get; set; } = new();
}

public sealed class ViewSheet : View
{
    internal readonly List<ElementId> Viewports = new();
    public string SheetNumber { get; set; } = "";
    public bool IsPlaceholder { get; set; }
    public ICollection<ElementId> GetAllViewports() => Viewports.ToList();
}

/// <summary>Places a view on a sheet; its box centre is in sheet feet.</summary>
public sealed class Viewport : Element
{
    private XYZ _center = new(0, 0, 0);
    public ElementId ViewId { get; private set; } = new(-1);
    public XYZ GetBoxCenter() => _center;

    public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
    {
        var viewport = document.Add(new Viewport { ViewId = viewId, _center = point });
        ((ViewSheet)document.GetElement(sheetId)!).Viewports.Add(viewport.Id);
        return viewport;
    }
}

public sealed class ViewSheetSet : Element
{
    public List<View> Views { get; } = new();
}

public sealed class ElementSet
{
}

/// <summary>Enumerates the elements of a document; for a view, every element of the document.</summary>
public sealed class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;
    public FilteredElementCollector(Document document) { _elements = document.Elements; }
    public FilteredElementCollector(Document document, ElementId viewId) : this(document) { }

    public FilteredElementCollector OfClass(Type type)
    {
        _elements = _elements.Where(type.IsInstanceOfType);
        return this;
    }

    /// <summary>The stand-in has no element types, so every element is kept.</summary>
    public FilteredElementCollector WhereElementIsNotElementType() => this;

    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
