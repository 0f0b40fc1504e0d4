using Autodesk.Revit.DB;

namespace ExportSample;

/// <summary>
/// A small model built in the Revit stand-in: two levels, walls, a floor, a door and an unmapped
/// generic model, two plans and a section placed on three sheets, and one sheet set. Lengths are
/// in feet, as in Revit.
/// </summary>
public static class SampleModel
{
    public static Document Build()
    {
        var doc = new Document { Title = "Tower" };
        doc.Application.VersionNumber = "2025";
        doc.ProjectInformation.Name = "Tower";
        doc.ProjectInformation.Number = "P-042";

        var level1 = doc.Add(new Level { Name = "Level 1", Elevation = 0 });
        var level2 = doc.Add(new Level { Name = "Level 2", Elevation = 12 });

        var walls = Category(BuiltInCategory.OST_Walls, "Walls");
        var wall = AddElement(doc, walls, "Basic Wall", level1, new XYZ(0, 0, 0), new XYZ(30, 1, 12));
        wall.Parameters[BuiltInParameter.CURVE_ELEM_LENGTH] = new Parameter(30);
        wall.Parameters[BuiltInParameter.HOST_AREA_COMPUTED] = new Parameter(360);
        wall.Parameters[BuiltInParameter.HOST_VOLUME_COMPUTED] = new Parameter(360);
        AddElement(doc, walls, "Basic Wall", level1, new XYZ(0, 0, 0), new XYZ(1, 20, 12));
        var floor = AddElement(doc, Category(BuiltInCategory.OST_Floors, "Floors"), "Slab", level1, new XYZ(0, 0, -1), new XYZ(30, 20, 0));
        floor.Parameters[BuiltInParameter.HOST_AREA_COMPUTED] = new Parameter(600);
        floor.Parameters[BuiltInParameter.HOST_PERIMETER_COMPUTED] = new Parameter(100);
        AddElement(doc, Category(BuiltInCategory.OST_Doors, "Doors"), "Single Door", level1, new XYZ(10, 0, 0), new XYZ(13, 1, 7));
        var generic = AddElement(doc, new Category { Id = new ElementId(900001), Name = "Generic Models" }, "Plinth", level2, new XYZ(5, 5, 12), new XYZ(8, 8, 15));
        generic.Parameters[BuiltInParameter.HOST_VOLUME_COMPUTED] = new Parameter(27);

        var ground = AddSheet(doc, "A101", "Ground Floor Plan");
        var upper = AddSheet(doc, "A102", "Upper Floor Plan");
        var sections = AddSheet(doc, "A201", "Sections");
        Place(doc, ground, ViewType.FloorPlan, 100, new XYZ(0.34, 0.5, 0), Crop(new XYZ(0, 0, 0), new XYZ(-5, -5, -1), new XYZ(35, 25, 12)));
        Place(doc, upper, ViewType.FloorPlan, 100, new XYZ(0.34, 0.5, 0), Crop(new XYZ(0, 0, 0), new XYZ(-5, -5, 12), new XYZ(35, 25, 24)));
        Place(doc, sections, ViewType.Section, 50, new XYZ(0.34, 0.5, 0), Crop(new XYZ(15, 10, 0), new XYZ(-20, -15, -1), new XYZ(20, 15, 24)));

        var plans = doc.Add(new ViewSheetSet { Name = "Plans" });
        plans.Views.AddRange(new[] { ground, upper });
        return doc;
    }

    public static Category Category(BuiltInCategory category, string name) =>
        new() { Id = new ElementId((long)category), Name = name };

    public static Element AddElement(Document doc, Category category, string name, Level? level, XYZ min, XYZ max) =>
        doc.Add(new Element { Category = category, Name = name, LevelId = level?.Id, Box = new BoundingBoxXYZ { Min = min, Max = max } });

    public static ViewSheet AddSheet(Document doc, string number, string name) =>
        doc.Add(new ViewSheet { SheetNumber = number, Name = name });

    /// <summary>Places a view with an active crop box on the sheet, centred at a point in sheet feet.</summary>
    public static View Place(Document doc, ViewSheet sheet, ViewType type, int scale, XYZ center, BoundingBoxXYZ crop)
    {
        var view = doc.Add(new View { Name = $"{sheet.SheetNumber} {type}", ViewType = type, Scale = scale, CropBoxActive = true, CropBox = crop });
        Viewport.Create(doc, sheet.Id, view.Id, center);
        return view;
    }

    /// <summary>A crop box given in the coordinates of a translation to origin.</summary>
    public static BoundingBoxXYZ Crop(XYZ origin, XYZ min, XYZ max) =>
        new() { Transform = Transform.CreateTranslation(origin), Min = min, Max = max };
}
