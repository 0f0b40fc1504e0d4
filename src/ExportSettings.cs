/*
 * Carries the options for one export as a plain mutable object with defaults: the output folder
 * and file name, how sheets are chosen, print options stored as strings, and on/off flags.
 */
using System.Collections.Generic;

namespace BimPdfAddin;

public sealed class ExportSettings
{
    public string OutDir { get; set; } = "";
    public string FileName { get; set; } = "export";
    public SheetSelectionMode SelectionMode { get; set; }
    public string? SheetSetName { get; set; }
    public List<string> SelectedSheetNumbers { get; set; } = new();
    public bool OpenWhenDone { get; set; } = true;

    public string PaperSize { get; set; } = "Default";
    public string Orientation { get; set; } = "Auto";
    public string Color { get; set; } = "Color";
    public string RasterQuality { get; set; } = "High";
    public bool CombineSheets { get; set; } = true;
    public bool NoBim { get; set; }
    public bool NoPack { get; set; }

    /// <summary>
    /// Because this is a set, adding a name twice keeps one entry, and names are compared
    /// case-sensitively; all six names are on by default.
    /// </summary>
    public HashSet<string> Sidecars { get; set; } = new() { "elements", "marks", "scales", "levels", "annotations", "titleblock" };
}

public enum SheetSelectionMode { AllSheets, ActiveView, NamedSet, Individual }
