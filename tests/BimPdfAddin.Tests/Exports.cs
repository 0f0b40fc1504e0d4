using System.Text;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BimPdfAddin.Tests;

/// <summary>Runs exports into fresh folders and reads back what they wrote.</summary>
internal static class Exports
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("bimpdf-test-").FullName;

    public static ExportResult Run(Document doc, Action<ExportSettings>? configure = null, string? outDir = null)
    {
        var settings = new ExportSettings { OutDir = outDir ?? NewFolder(), FileName = "Tower" };
        configure?.Invoke(settings);
        return BimExporter.Run(doc, new UIDocument(doc), settings);
    }

    /// <summary>One sidecar left on disk by an export with packing off, or null when it was not written.</summary>
    public static JsonNode? Sidecar(ExportResult result, string name)
    {
        var path = Path.Combine(result.SidecarDir!, name);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>The /EmbeddedFiles name tree of a PDF, as (key, file content) pairs in stored order.</summary>
    public static List<(string Name, string Content)> Attachments(string pdfPath)
    {
        using var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        var names = pdf.Internals.Catalog.Elements.GetDictionary("/Names")?
            .Elements.GetDictionary("/EmbeddedFiles")?.Elements.GetArray("/Names");
        var result = new List<(string, string)>();
        for (int i = 0; names != null && i < names.Elements.Count; i += 2)
        {
            var spec = names.Elements.GetDictionary(i + 1)!;
            var file = spec.Elements.GetDictionary("/EF")!.Elements.GetDictionary("/F")!;
            result.Add((names.Elements.GetString(i), Encoding.UTF8.GetString(file.Stream.UnfilteredValue)));
        }
        return result;
    }

    public static PdfRectangle FirstMediaBox(string pdfPath)
    {
        using var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        return pdf.Pages[0].MediaBox;
    }
}
