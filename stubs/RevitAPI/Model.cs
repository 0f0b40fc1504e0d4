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

/// <summary>A translation; rotation and scaling are not modelled.</summary>
public sealed class Transform
{
    private readonly XYZ _origin;
    private Transform(XYZ origin) { _origin = origin; }
    public static Transform CreateTranslation(XYZ vector) => new(vector);
    public Transform Inverse => new(new XYZ(-_origin.X, -_origin.Y, -_origin.Z));
    public XYZ OfPoint(XYZ point) => new(point.X + _origin.X, point.Y + _origin.Y, point.Z + _origin.Z);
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
