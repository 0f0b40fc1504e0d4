/*
 * Runs whole exports of the sample model and checks what they leave: a combined PDF with packed
 * sidecars, one PDF per sheet, a plain PDF, and sidecars left on disk. Further tests cover how
 * each selection mode picks sheets, packing into an existing PDF, and the sheet preview PNG. The
 * files embedded in a PDF are read back through Exports.Attachments as name and content pairs, so
 * the packed checks look inside the PDF rather than on disk.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExportSample;
using PdfSharp.Pdf;
using Xunit;

namespace BimPdfAddin.Tests;

public class ExportJobTests
{
    [Fact]
    public void CombinedExportPacksTheFiveSidecarsIntoThePdf()
    {
        var result = Exports.Run(SampleModel.Build());

        Assert.True(result.Ok, result.Error);
        // SampleModel.Build places three sheets: A101, A102 and A201.
        Assert.Equal(3, result.SheetCount);
        Assert.Equal(Path.Combine(result.OutDir!, "Tower.pdf"), result.PackedPath);
        var files = Exports.Attachments(result.PackedPath!).ToDictionary(a => a.Name, a => JsonNode.Parse(a.Content)!);
        Assert.Equal(new[] { "elements.json", "levels.json", "marks.json", "scales.json", "titleblock.json" }, files.Keys);
        // Two walls, the floor, the door and the generic model. The last of these is at index 4
        // because it was added last.
        Assert.Equal(5, files["elements.json"]["elements"]!.AsArray().Count);
        // Its category id 900001 is no built-in category, so it is classed other, with the
        // category name kept as the hint.
        Assert.Equal("other", files["elements.json"]["elements"]![4]!["class"]!.GetValue<string>());
        Assert.Equal("Generic Models", files["elements.json"]["elements"]![4]!["class_hint"]!.GetValue<string>());
        // The plinth sits on Level 2, which comes second by elevation (12 ft after 0 ft).
        Assert.Equal("level-0002", files["elements.json"]["elements"]![4]!["level"]!.GetValue<string>());
        // Page 3 is A201, whose section is placed at 1:50.
        Assert.Equal(50, files["scales.json"]["pages"]!["3"]!["ratio"]!.GetValue<int>());
        Assert.Equal("A201", files["titleblock.json"]["sheets"]![2]!["sheet_number"]!.GetValue<string>());
        Assert.Equal("section", files["marks.json"]["marks"]!.AsArray().Last()!["view_type"]!.GetValue<string>());
        // Packing leaves no sidecars folder behind.
        Assert.False(Directory.Exists(Path.Combine(result.OutDir!, "sidecars")));
    }

    [Fact]
    public void PerSheetExportWritesOnePdfNamedBySheetNumber()
    {
        var result = Exports.Run(SampleModel.Build(), s => s.CombineSheets = false);

        Assert.True(result.Ok, result.Error);
        Assert.Equal(3, result.SheetCount);
        // Each sheet gets its own PDF named by its sheet number; Order sorts the names so the
        // check does not depend on directory order.
        Assert.Equal(new[] { "A101.pdf", "A102.pdf", "A201.pdf" },
            Directory.GetFiles(result.OutDir!).Select(Path.GetFileName).Order());
        // Per-sheet PDFs carry the sidecars too.
        Assert.Equal("elements.json", Exports.Attachments(Path.Combine(result.OutDir!, "A102.pdf"))[0].Name);
    }

    [Fact]
    public void PlainExportWritesThePdfWithoutSidecars()
    {
        var result = Exports.Run(SampleModel.Build(), s => s.NoBim = true);

        Assert.True(result.Ok, result.Error);
        Assert.Null(result.PackedPath);
        Assert.Null(result.SidecarDir);
        Assert.Empty(Exports.Attachments(Path.Combine(result.OutDir!, "Tower.pdf")));
        // Nothing but the PDF is in the folder, not even an empty sidecars folder.
        Assert.Equal(new[] { "Tower.pdf" }, Directory.GetFileSystemEntries(result.OutDir!).Select(Path.GetFileName));
    }

    [Fact]
    public void UnpackedExportLeavesTheSidecarsOnDisk()
    {
        var result = Exports.Run(SampleModel.Build(), s => s.NoPack = true);

        Assert.True(result.Ok, result.Error);
        Assert.Null(result.PackedPath);
        // Unpacked sidecars go to sidecars/<FileName> under the output folder.
        Assert.Equal(Path.Combine(result.OutDir!, "sidecars", "Tower"), result.SidecarDir);
        Assert.Equal(5, Directory.GetFiles(result.SidecarDir!, "*.json").Length);
        Assert.Empty(Exports.Attachments(Path.Combine(result.OutDir!, "Tower.pdf")));
    }

    [Fact]
    public void EachSelectionModePicksItsSheets()
    {
        var doc = SampleModel.Build();
        // A placeholder sheet that also joins the Plans set, so every mode below must drop it.
        var placeholder = SampleModel.AddSheet(doc, "A000", "Placeholder");
        placeholder.IsPlaceholder = true;
        var plans = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().Single();
        plans.Views.Add(placeholder);
        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
        var uidoc = new UIDocument(doc) { ActiveView = sheets.Single(s => s.SheetNumber == "A102") };

        List<string> Pick(ExportSettings settings) =>
            BimExporter.ResolveSheets(doc, uidoc, settings).Select(s => s.SheetNumber).ToList();

        // The default mode takes every sheet but the placeholder.
        Assert.Equal(new[] { "A101", "A102", "A201" }, Pick(new ExportSettings()));
        Assert.Equal(new[] { "A102" }, Pick(new ExportSettings { SelectionMode = SheetSelectionMode.ActiveView }));
        // The set name matches regardless of case ("PLANS" finds "Plans"), and the placeholder in
        // the set is dropped.
        Assert.Equal(new[] { "A101", "A102" }, Pick(new ExportSettings { SelectionMode = SheetSelectionMode.NamedSet, SheetSetName = "PLANS" }));
        // Sheet numbers match regardless of case. The result follows sheet order, not list order,
        // so A101 comes before "a201". A000 is dropped as a placeholder.
        Assert.Equal(new[] { "A101", "A201" }, Pick(new ExportSettings
        {
            SelectionMode = SheetSelectionMode.Individual,
            SelectedSheetNumbers = { "a201", "A101", "A000" },
        }));
    }

    [Fact]
    public void PackEmbedsSidecarsIntoAnExistingPdfInNameOrder()
    {
        var dir = Exports.NewFolder();
        var source = Path.Combine(dir, "in.pdf");
        using (var pdf = new PdfDocument())
        {
            pdf.AddPage();
            pdf.Save(source);
        }
        // Written out of name order so that the check below shows Pack sorting by name.
        var files = new[] { "marks.json", "elements.json", "levels.json" }.Select(n => Path.Combine(dir, n)).ToList();
        foreach (var f in files) File.WriteAllText(f, $"{{\"file\":\"{Path.GetFileName(f)}\"}}");

        PdfBimPacker.Pack(source, files, Path.Combine(dir, "out.pdf"));

        var attached = Exports.Attachments(Path.Combine(dir, "out.pdf"));
        Assert.Equal(new[] { "elements.json", "levels.json", "marks.json" }, attached.Select(a => a.Name));
        Assert.All(attached, a => Assert.Equal($"{{\"file\":\"{a.Name}\"}}", a.Content));
    }

    [Fact]
    public void PreviewRendererReturnsTheSheetPng()
    {
        var doc = SampleModel.Build();
        var sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).First();
        var root = Exports.NewFolder();

        // The PNG lands in a sheet-2 folder under root, named from the 2 passed here.
        var png = SheetPreviewRenderer.RenderSheetToPng(doc, sheet.Id, root, 2, 64);

        Assert.NotNull(png);
        Assert.Equal(Path.Combine(root, "sheet-2"), Path.GetDirectoryName(png));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(png!).Take(4));
    }
}
