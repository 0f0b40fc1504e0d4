/*
 * Each test builds a tiny document and runs it through Exports.Run, mostly with NoPack so the
 * sidecars stay on disk. One sidecar is then read back through Exports.Sidecar, and a sidecar that
 * was not written reads as null. The cases cover sheet matching, file-name cleaning, how element
 * boxes become page marks, levels, scales, metric quantities, class mapping, ids, packing clean-up
 * and paper size.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExportSample;
using Xunit;
using static ExportSample.SampleModel;

namespace BimPdfAddin.Tests;

// Rules the export rests on, on small models built in the Revit stand-in. Sheets are A4 portrait.
public class ExportRuleTests
{
    private static readonly Category Walls = Category(BuiltInCategory.OST_Walls, "Walls");
    /// <summary>
    /// 0.3 ft and 0.5 ft on the sheet are 259.2 pt and 432 pt, the page point where model origin
    /// lands for Crop100.
    /// </summary>
    private static readonly XYZ SheetCenter = new(0.3, 0.5, 0);
    /// <summary>
    /// A 100 ft square crop centred on the model origin.
    /// </summary>
    private static readonly BoundingBoxXYZ Crop100 = Crop(new XYZ(0, 0, 0), new XYZ(-50, -50, 0), new XYZ(50, 50, 0));

    private static Element AddWall(Document doc, double x1, double y1, double x2, double y2) =>
        AddElement(doc, Walls, "Wall", null, new XYZ(x1, y1, 0), new XYZ(x2, y2, 10));

    private static JsonArray Items(ExportResult result, string file, string key) => Exports.Sidecar(result, file)![key]!.AsArray();

    [Fact]
    public void NoMatchingSheetFailsTheRun()
    {
        var doc = SampleModel.Build();
        var plan = new FilteredElementCollector(doc).OfClass(typeof(View)).First(v => v is not ViewSheet);
        var activePlan = new UIDocument(doc) { ActiveView = (View)plan };
        // An active view that is a plan rather than a sheet resolves to no sheets.
        Assert.Empty(BimExporter.ResolveSheets(doc, activePlan, new ExportSettings { SelectionMode = SheetSelectionMode.ActiveView }));

        var result = Exports.Run(doc, s => { s.SelectionMode = SheetSelectionMode.Individual; s.SelectedSheetNumbers.Add("Z999"); });

        Assert.False(result.Ok);
        // A run whose selection matches no sheet fails with this message instead of writing an
        // empty PDF.
        Assert.Equal("No sheets matched the selection. Check sheet numbers or sheet set name.", result.Error);
    }

    [Fact]
    public void FileNamesAreMadeSafe()
    {
        Assert.Equal("A_101", BimExporter.SafeFileName("A/101"));
        // A blank name becomes "sheet" here, while a blank FileName in a run gives export.pdf, as
        // checked below.
        Assert.Equal("sheet", BimExporter.SafeFileName("  "));

        var result = Exports.Run(SampleModel.Build(), s => { s.FileName = " "; s.NoBim = true; });

        Assert.True(File.Exists(Path.Combine(result.OutDir!, "export.pdf")));
    }

    [Fact]
    public void MarksKeepTheSmallerBoxClampedToThePageInPageAndIdOrder()
    {
        var doc = new Document();
        var first = AddSheet(doc, "A101", "Plan");
        Place(doc, first, ViewType.FloorPlan, 50, SheetCenter, Crop100);
        Place(doc, first, ViewType.Section, 100, SheetCenter, Crop100);
        Place(doc, AddSheet(doc, "A102", "Plan"), ViewType.FloorPlan, 100, SheetCenter, Crop100);
        var small = AddWall(doc, 0, 0, 10, 10);
        var huge = AddWall(doc, -1000, -1000, 1000, 1000);
        var flat = AddWall(doc, 5, 0, 5, 10);
        // Ids count from 1. A101 takes 1, its two views and viewports take 2 to 5, A102 takes 6
        // with its view and viewport at 7 and 8, so the walls get 9, 10 and 11.
        Assert.Equal((9, 10, 11), (small.Id.Value, huge.Id.Value, flat.Id.Value));

        var result = Exports.Run(doc, s => s.NoPack = true);

        var marks = Items(result, "marks.json", "marks");
        // The zero-width wall 11 gets no mark, yet it is still listed in elements.json, as the
        // last check shows. Page 1 holds two views but keeps one mark per element.
        Assert.Equal(new[] { "1:9", "1:10", "2:9", "2:10" }, marks.Select(m => $"{m!["page"]}:{m["element_id"]}"));
        // 10 ft at 1:100 is 0.1 ft on paper, 86.4 pt.
        Assert.Equal("[259.2,432,345.6,518.4]", marks[0]!["bbox"]!.ToJsonString());
        // The section at 1:100 wins over the plan at 1:50, whose box would be twice as large,
        // 172.8 pt a side.
        Assert.Equal("section", marks[0]!["view_type"]!.GetValue<string>());
        var page = Exports.FirstMediaBox(Path.Combine(result.OutDir!, "Tower.pdf"));
        // The 2000 ft wall runs far past the page, so its box is cut to the full media box,
        // rounded to two decimals.
        Assert.Equal(new[] { 0, 0, Math.Round(page.X2, 2), Math.Round(page.Y2, 2) },
            marks[1]!["bbox"]!.AsArray().Select(v => v!.GetValue<double>()));
        Assert.Equal(new[] { "9", "10", "11" }, Items(result, "elements.json", "elements").Select(e => e!["id"]!.GetValue<string>()));
    }

    [Fact]
    public void MarksOfAViewRotatedByANonRightAngleBoundTheWholeElement()
    {
        var doc = new Document();
        var crop = new BoundingBoxXYZ { Transform = Transform.CreateRotation(new XYZ(0, 0, 1), Math.PI / 4), Min = new XYZ(-50, -50, 0), Max = new XYZ(50, 50, 0) };
        Place(doc, AddSheet(doc, "A101", "Angled"), ViewType.Section, 100, SheetCenter, crop);
        AddWall(doc, 0, 0, 10, 10);

        // The wall's far corner (10,10) lies at (14.14, 0) in view coordinates, and (10,0) and
        // (0,10) lie at (7.07, ±7.07). So x runs from 259.2 to 381.39 pt and y from 432 ± 61.09
        // pt.
        var result = Exports.Run(doc, s => s.NoPack = true);

        // Seen at 45 degrees, the 10 ft square spans 10 * sqrt(2) ft both ways, 122.19 pt at 1:100.
        Assert.Equal("[259.2,370.91,381.39,493.09]", Items(result, "marks.json", "marks")[0]!["bbox"]!.ToJsonString());
    }

    [Fact]
    public void ViewsWithoutCropBoxOrScaleAddNothing()
    {
        var doc = new Document();
        Place(doc, AddSheet(doc, "A101", "Uncropped"), ViewType.FloorPlan, 100, SheetCenter, Crop100).CropBoxActive = false;
        // The first view has its crop turned off and the second has scale 0.
        Place(doc, AddSheet(doc, "A102", "Unscaled"), ViewType.FloorPlan, 0, SheetCenter, Crop100);
        AddWall(doc, 0, 0, 10, 10);

        var result = Exports.Run(doc, s => s.NoPack = true);

        Assert.Null(Exports.Sidecar(result, "marks.json"));
        Assert.Empty(Items(result, "elements.json", "elements"));
        // Only A101 gets a scale, because 1:100 counts even without a crop box. The walls are seen
        // in no usable view, so no marks are written and the element list is empty.
        Assert.Equal(new[] { "1" }, Exports.Sidecar(result, "scales.json")!["pages"]!.AsObject().Select(p => p.Key));
    }

    [Fact]
    public void LevelsAreNumberedByElevationAndAPageTakesTheFirstPositiveScale()
    {
        var doc = new Document();
        var roof = doc.Add(new Level { Name = "Roof", Elevation = 24 });
        // Added after Roof, yet numbered first because it is lower.
        doc.Add(new Level { Name = "Basement", Elevation = -10 });
        var sheet = AddSheet(doc, "A101", "Plans");
        // Scales 0, 50 and 100 on one page. The 0 is skipped and 50 is the first positive scale,
        // so the page reports 50.
        foreach (var scale in new[] { 0, 50, 100 }) Place(doc, sheet, ViewType.FloorPlan, scale, SheetCenter, Crop100);
        AddElement(doc, Walls, "Parapet", roof, new XYZ(0, 0, 24), new XYZ(10, 1, 27));

        var result = Exports.Run(doc, s => s.NoPack = true);

        // -10 ft × 0.3048 = -3.048 m and 24 ft × 0.3048 = 7.3152 m.
        Assert.Equal("[{\"id\":\"level-0001\",\"name\":\"Basement\",\"elevation\":{\"value\":-3.048,\"unit\":\"m\"}},"
            + "{\"id\":\"level-0002\",\"name\":\"Roof\",\"elevation\":{\"value\":7.3152,\"unit\":\"m\"}}]",
            Items(result, "levels.json", "levels").ToJsonString());
        var parapet = Items(result, "elements.json", "elements")[0]!;
        Assert.Equal(("level-0002", "Roof"), (parapet["level"]!.GetValue<string>(), parapet["level_name"]!.GetValue<string>()));
        Assert.Equal(50, Exports.Sidecar(result, "scales.json")!["pages"]!["1"]!["ratio"]!.GetValue<int>());
    }

    [Fact]
    public void ModelWithoutLevelsScalesOrProjectInfoLeavesThemOut()
    {
        var doc = new Document();
        // A blank project number and an empty name add no project keys. A sheet without viewports
        // gives no scales, and no levels gives no levels.json.
        doc.ProjectInformation.Number = " ";
        AddSheet(doc, "A101", "Cover");

        var result = Exports.Run(doc, s => s.NoPack = true);

        Assert.Null(Exports.Sidecar(result, "levels.json"));
        Assert.Null(Exports.Sidecar(result, "scales.json"));
        Assert.Equal("{\"bim-pdf\":\"1.0\",\"sheets\":[{\"page\":1,\"sheet_number\":\"A101\",\"sheet_name\":\"Cover\"}]}",
            Exports.Sidecar(result, "titleblock.json")!.ToJsonString());
    }

    [Fact]
    public void SidecarsLeftOutOfTheSettingsAreNotWritten()
    {
        var result = Exports.Run(SampleModel.Build(), s =>
        {
            s.NoPack = true;
            // Sidecar names are given without the .json extension.
            s.Sidecars.ExceptWith(new[] { "scales", "levels", "titleblock" });
        });

        Assert.Equal(new[] { "elements.json", "marks.json" }, Directory.GetFiles(result.SidecarDir!).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void QuantitiesAreMetricAndZeroIsLeftOut()
    {
        var doc = new Document();
        Place(doc, AddSheet(doc, "A101", "Plan"), ViewType.FloorPlan, 100, SheetCenter, Crop100);
        var slab = AddWall(doc, 0, 0, 10, 10);
        slab.Parameters[BuiltInParameter.HOST_AREA_COMPUTED] = new Parameter(10);
        slab.Parameters[BuiltInParameter.HOST_VOLUME_COMPUTED] = new Parameter(10);
        slab.Parameters[BuiltInParameter.CURVE_ELEM_LENGTH] = new Parameter(10);
        // Zero perimeter is left out of the quantities object entirely.
        slab.Parameters[BuiltInParameter.HOST_PERIMETER_COMPUTED] = new Parameter(0);

        var result = Exports.Run(doc, s => s.NoPack = true);

        // Values are kept to four decimals. 10 ft² is 0.92903 m², shown as 0.929, and 10 ft³ is
        // 0.283168 m³, shown as 0.2832.
        Assert.Equal("{\"area\":{\"value\":0.929,\"unit\":\"m2\"},\"volume\":{\"value\":0.2832,\"unit\":\"m3\"},\"length\":{\"value\":3.048,\"unit\":\"m\"}}",
            Items(result, "elements.json", "elements")[0]!["quantities"]!.ToJsonString());
    }

    [Fact]
    public void CategoriesAndViewTypesMapToClasses()
    {
        Assert.Equal("column", CategoryMap.Classify(Category(BuiltInCategory.OST_StructuralColumns, "Structural Columns"), out var hint));
        Assert.Null(hint);
        Assert.Equal("other", CategoryMap.Classify(new Category { Id = new ElementId(900001), Name = "Generic Models" }, out hint));
        Assert.Equal("Generic Models", hint);
        // A null category is other with no hint, unlike an unknown category, which keeps its name.
        Assert.Equal("other", CategoryMap.Classify(null, out hint));
        Assert.Null(hint);
        // A view type outside the enum maps to null.
        Assert.Null(CategoryMap.ViewTypeOf((ViewType)99));
    }

    [Fact]
    public void IdsAreNameBasedVersion5Uuids()
    {
        // A fixed expected string pins the output for one name.
        Assert.Equal("50a71b43-c23b-5d01-a9ac-09a47d7e11bf", Uuid5.From("project:Tower"));
    }

    [Fact]
    public void PackingRemovesOnlyItsOwnSidecarFolder()
    {
        var dir = Exports.NewFolder();
        var doc = SampleModel.Build();
        // A first unpacked run under another file name leaves sidecars/Other behind.
        Exports.Run(doc, s => { s.NoPack = true; s.FileName = "Other"; }, dir);

        var result = Exports.Run(doc, null, dir);

        Assert.NotNull(result.PackedPath);
        // The packed run removed only its own sidecars/Tower folder and left Other alone.
        Assert.Equal(new[] { "Other" }, Directory.GetDirectories(Path.Combine(dir, "sidecars")).Select(Path.GetFileName));
    }

    [Fact]
    public void PaperSizeAndOrientationReachThePrintedPage()
    {
        // Paper size and orientation are matched regardless of case.
        var result = Exports.Run(SampleModel.Build(), s => { s.NoBim = true; s.PaperSize = "a3"; s.Orientation = "LANDSCAPE"; });

        var page = Exports.FirstMediaBox(Path.Combine(result.OutDir!, "Tower.pdf"));
        // A3 landscape is 420 × 297 mm, about 1191 × 842 pt.
        Assert.Equal((1191, 842), ((int)Math.Round(page.Width), (int)Math.Round(page.Height)));
    }
}
