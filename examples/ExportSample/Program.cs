// Does the host's part of an export: builds a small model in the Revit stand-in, turns the
// command-line arguments into ExportSettings the way the export dialog would, and runs the export.
using Autodesk.Revit.UI;
using BimPdfAddin;
using ExportSample;

const string Usage = "usage: ExportSample <out-dir> [--per-sheet] [--no-bim] [--no-pack] [--sheets A101,A102] [--set NAME] [--paper A3]";
// With no arguments the usage goes to standard error and the exit code is 2, the same code an
// unknown option or a value option with nothing after it gives; a failed export gives 1.
if (args.Length == 0) { Console.Error.WriteLine(Usage); return 2; }

var doc = SampleModel.Build();
// Every option below only changes this object. The PDF name comes from the document title through
// SafeFileName.
var settings = new ExportSettings { OutDir = Path.GetFullPath(args[0]), FileName = BimExporter.SafeFileName(doc.Title) };
for (int i = 1; i < args.Length; i++)
{
    // A value option in last place fails its when guard, falls to default and prints the usage
    // instead of reading past the end of args.
    bool hasValue = i + 1 < args.Length;
    switch (args[i])
    {
        case "--per-sheet": settings.CombineSheets = false; break;
        case "--no-bim": settings.NoBim = true; break;
        case "--no-pack": settings.NoPack = true; break;
        case "--sheets" when hasValue:
            settings.SelectionMode = SheetSelectionMode.Individual;
            // "A101, A102" becomes ["A101", "A102"]. A later --set or --sheets overrides
            // SelectionMode, so the last selection option given wins.
            settings.SelectedSheetNumbers = args[++i].Split(',').Select(n => n.Trim()).ToList();
            break;
        case "--set" when hasValue:
            settings.SelectionMode = SheetSelectionMode.NamedSet;
            settings.SheetSetName = args[++i];
            break;
        case "--paper" when hasValue: settings.PaperSize = args[++i]; break;
        default: Console.Error.WriteLine(Usage); return 2;
    }
}

var result = BimExporter.Run(doc, new UIDocument(doc), settings);
if (!result.Ok)
{
    Console.Error.WriteLine("Export failed: " + result.Error);
    return 1;
}
Console.WriteLine($"Exported {result.SheetCount} sheet(s) to {result.OutDir}");
// A packed path is reported in preference to a sidecar folder; with --no-bim neither is set, so
// only the count line is printed.
if (result.PackedPath != null) Console.WriteLine("Packed PDF: " + result.PackedPath);
else if (result.SidecarDir != null) Console.WriteLine("Sidecars: " + result.SidecarDir);
return 0;
