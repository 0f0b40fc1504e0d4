/*
 * Defines the JSON shapes a bim-pdf export writes (elements, marks, page scales, title blocks and
 * levels), maps Revit categories and view types to short class strings, and provides the Revit
 * command that runs the export. The command shows an ExportDialog owned by Revit's main window,
 * passes the chosen settings to BimExporter.Run, reports the outcome in a TaskDialog, and can
 * reveal the output in Explorer. The model classes are serialization targets whose
 * JsonPropertyName attributes fix the snake_case keys. Their initializers give a new object a
 * "1.0" format string and empty collections rather than nulls. CategoryMap keeps no state beyond a
 * read-only lookup table.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PdfSharp.Pdf;
using RevitView = Autodesk.Revit.DB.View;

namespace BimPdfAddin;

// ---------- JSON models ----------

public sealed class ElementsDocument
{
   /// <summary>
   /// The "bim-pdf" key carries the format version, and each top-level document class starts it at
   /// "1.0".
   /// </summary>
   [JsonPropertyName("bim-pdf")]       public string   BimPdf        { get; set; } = "1.0";
   [JsonPropertyName("meta")]          public BimMeta  Meta          { get; set; } = new();
   [JsonPropertyName("source")]        public BimSource Source       { get; set; } = new();
   [JsonPropertyName("class_registry")]public string   ClassRegistry { get; set; } = "1.0";
   [JsonPropertyName("elements")]      public List<BimElement> Elements { get; set; } = new();
}

public sealed class BimMeta
{
   [JsonPropertyName("project_id")]  public string ProjectId  { get; set; } = "";
   [JsonPropertyName("document_id")] public string DocumentId { get; set; } = "";
   [JsonPropertyName("exported_at")] public string ExportedAt { get; set; } = "";
   [JsonPropertyName("producer")]    public string Producer   { get; set; } = "";
}

public sealed class BimSource
{
   /// <summary>
   /// Unlike its neighbours, Version has no initializer, so it stays null until assigned.
   /// </summary>
   [JsonPropertyName("version")]          public string? Version { get; set; } 
   [JsonPropertyName("format")]           public string  Format { get; set; } = "revit";
   [JsonPropertyName("id_strategy")]      public string  IdStrategy { get; set; } = "revit-stable-element-id";
   /// <summary>
   /// The default note states when Revit element ids stop being stable, so consumers know how far
   /// Id values can be trusted across files.
   /// </summary>
   [JsonPropertyName("id_stability_notes")] public string IdStabilityNotes { get; set; }
      = "stable within project file; breaks on Save As, Purge Unused, cross-project copy-paste";
}

public sealed class BimElement
{
   [JsonPropertyName("id")]         public string  Id         { get; set; } = "";
   /// <summary>
   /// Defaults to "other", the same fallback value that CategoryMap.Classify returns.
   /// </summary>
   [JsonPropertyName("class")]      public string  Class      { get; set; } = "other";
   /// <summary>
   /// When filled by Classify, this holds the Revit category name, and only for categories that map
   /// to "other".
   /// </summary>
   [JsonPropertyName("class_hint")] public string? ClassHint  { get; set; }
   [JsonPropertyName("name")]       public string? Name       { get; set; }
   /// <summary>
   /// Id of the element's level in levels.json, such as "level-0001".
   /// </summary>
   [JsonPropertyName("level")]      public string? Level      { get; set; }
   [JsonPropertyName("level_name")] public string? LevelName  { get; set; }
   [JsonPropertyName("quantities")] public ElementQuantities? Quantities { get; set; }
}

public sealed class ElementQuantities
{
   [JsonPropertyName("area")]      public Quantity? Area      { get; set; }
   [JsonPropertyName("volume")]    public Quantity? Volume    { get; set; }
   [JsonPropertyName("length")]    public Quantity? Length    { get; set; }
   [JsonPropertyName("perimeter")] public Quantity? Perimeter { get; set; }
   /// <summary>
   /// Computed and never serialized. It is true when at least one of the four quantities is set, so
   /// an element with only Length is true and one with none is false.
   /// </summary>
   [JsonIgnore]                    public bool      Any       => Area != null || Volume != null || Length != null || Perimeter != null;
}

public sealed class Quantity
{
   [JsonPropertyName("value")] public double Value { get; set; }
   [JsonPropertyName("unit")]  public string Unit  { get; set; } = "";
}

public sealed class MarksDocument
{
   [JsonPropertyName("bim-pdf")]          public string    BimPdf          { get; set; } = "1.0";
   /// <summary>
   /// Marks refer to elements by id, so this document lists elements.json as a dependency by
   /// default.
   /// </summary>
   [JsonPropertyName("requires")]         public string[]  Requires        { get; set; } = { "elements.json" };
   /// <summary>
   /// Bounding boxes are in PDF points with the origin at the page's bottom-left corner.
   /// </summary>
   [JsonPropertyName("coordinate_space")] public string    CoordinateSpace { get; set; } = "pdf-points-bottom-left";
   [JsonPropertyName("marks")]            public List<Mark> Marks          { get; set; } = new();
}

public sealed class Mark
{
   [JsonPropertyName("element_id")] public string   ElementId { get; set; } = "";
   [JsonPropertyName("page")]       public int      Page      { get; set; }
   [JsonPropertyName("view_type")]  public string?  ViewType  { get; set; }
   /// <summary>
   /// Starts as an empty array rather than null.
   /// </summary>
   [JsonPropertyName("bbox")]       public double[] Bbox      { get; set; } = Array.Empty<double>();
}

public sealed class ScalesDocument
{
   [JsonPropertyName("bim-pdf")] public string BimPdf { get; set; } = "1.0";
   /// <summary>
   /// Per-page scale entries are keyed by string.
   /// </summary>
   [JsonPropertyName("pages")]   public Dictionary<string, PageScale> Pages { get; set; } = new();
}

public sealed class PageScale
{
   [JsonPropertyName("type")]  public string Type  { get; set; } = "ratio";
   /// <summary>
   /// The view scale's denominator: 100 for 1:100.
   /// </summary>
   [JsonPropertyName("ratio")] public int    Ratio { get; set; }
   [JsonPropertyName("unit")]  public string Unit  { get; set; } = "";
}

public sealed class TitleblockDocument
{
   [JsonPropertyName("bim-pdf")]        public string BimPdf       { get; set; } = "1.0";
   [JsonPropertyName("project_name")]   public string? ProjectName   { get; set; }
   [JsonPropertyName("project_number")] public string? ProjectNumber { get; set; }
   [JsonPropertyName("sheets")]         public List<TitleBlockSheet> Sheets { get; set; } = new();
}

public sealed class TitleBlockSheet
{
   [JsonPropertyName("page")]         public int     Page        { get; set; }
   [JsonPropertyName("sheet_number")] public string? SheetNumber  { get; set; }
   [JsonPropertyName("sheet_name")]   public string? SheetName    { get; set; }
   [JsonPropertyName("scale")]        public string? Scale        { get; set; }
   /// <summary>
   /// On read, JSON keys not matched by the properties above are collected into Extra, and on write
   /// its entries are emitted as extra properties of the sheet object.
   /// </summary>
   [JsonExtensionData]
   public Dictionary<string, object?>? Extra { get; set; }
}

public sealed class LevelsDocument
{
   [JsonPropertyName("bim-pdf")]  public string  BimPdf { get; set; } = "1.0";
   [JsonPropertyName("levels")]   public List<BimLevel> Levels { get; set; } = new();
}

public sealed class BimLevel
{
   [JsonPropertyName("id")]        public string   Id        { get; set; } = "";
   [JsonPropertyName("name")]      public string   Name      { get; set; } = "";
   /// <summary>
   /// Reuses Quantity, so an elevation is a number paired with its unit string.
   /// </summary>
   [JsonPropertyName("elevation")] public Quantity Elevation { get; set; } = new();
}

// ---------- Category classifier ----------

public static class CategoryMap
{
   /// <summary>
   /// Several Revit categories fold into one class, such as both column categories to "column" and
   /// four equipment categories to "equipment".
   /// </summary>
   private static readonly Dictionary<BuiltInCategory, string> Classes = new()
   {
      [BuiltInCategory.OST_Walls]           = "wall",
      [BuiltInCategory.OST_Windows]         = "window",
      [BuiltInCategory.OST_Doors]           = "door",
      [BuiltInCategory.OST_Floors]          = "floor",
      [BuiltInCategory.OST_Roofs]           = "roof",
      [BuiltInCategory.OST_Rooms]           = "room",
      [BuiltInCategory.OST_StructuralFraming] = "beam",
      [BuiltInCategory.OST_StructuralColumns] = "column",
      [BuiltInCategory.OST_Columns]         = "column",
      [BuiltInCategory.OST_StructuralFoundation] = "footing",
      [BuiltInCategory.OST_Furniture]       = "furniture",
      [BuiltInCategory.OST_FurnitureSystems]= "furniture",
      [BuiltInCategory.OST_Casework]        = "casework",
      [BuiltInCategory.OST_MechanicalEquipment] = "equipment",
      [BuiltInCategory.OST_PlumbingFixtures]    = "equipment",
      [BuiltInCategory.OST_ElectricalEquipment] = "equipment",
      [BuiltInCategory.OST_SpecialityEquipment] = "equipment",
      [BuiltInCategory.OST_Stairs]          = "stair",
      [BuiltInCategory.OST_Ramps]           = "ramp",
      [BuiltInCategory.OST_Ceilings]        = "ceiling",
      [BuiltInCategory.OST_CurtainWallPanels] = "curtain-panel",
      [BuiltInCategory.OST_CurtainWallMullions] = "curtain-mullion",
   };

   /// <summary>
   /// Returns a class string for a Revit category and sets classHint only when the category exists
   /// but has no entry in Classes.
   /// </summary>
   public static string Classify(Category? category, out string? classHint)
   {
      classHint = null;
      if (category is null) { classHint = null; return "other"; }
      // The category's id value is cast to BuiltInCategory; an id with no entry in Classes, such
      // as a category not in this table, fails the lookup and falls through.
      var bic = (BuiltInCategory)category.Id.Value;
      if (Classes.TryGetValue(bic, out var cls)) return cls;
      // For example, a Generic Models category returns "other" with classHint set to that
      // category's name, so the specific type is not lost.
      classHint = category.Name;
      return "other";
   }

   /// <summary>
   /// Collapses Revit view types into coarse labels: four plan kinds become "plan", drafting and
   /// detail views become "detail", and three schedule kinds become "schedule". Any other type,
   /// such as a sheet or legend, gives null, which fits the nullable Mark.ViewType.
   /// </summary>
   public static string? ViewTypeOf(ViewType vt) => vt switch
   {
      ViewType.FloorPlan     => "plan",
      ViewType.CeilingPlan   => "plan",
      ViewType.EngineeringPlan => "plan",
      ViewType.AreaPlan      => "plan",
      ViewType.Elevation     => "elevation",
      ViewType.Section       => "section",
      ViewType.Detail        => "detail",
      ViewType.DraftingView  => "detail",
      ViewType.ThreeD        => "3d",
      ViewType.Schedule      => "schedule",
      ViewType.ColumnSchedule=> "schedule",
      ViewType.PanelSchedule => "schedule",
      _                      => null,
   };
}

// ---------- External command ----------

[TransactionAttribute(TransactionMode.Manual)]
[RegenerationAttribute(RegenerationOption.Manual)]
public sealed class ExportCmd : IExternalCommand
{
   /// <summary>
   /// Runs in order: check for an open document, show the settings dialog, export, report, then
   /// optionally open Explorer.
   /// </summary>
   public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
   {
      var uidoc = commandData.Application.ActiveUIDocument;
      var doc   = uidoc?.Document;
      // Setting message and returning Failed lets Revit show the text to the user.
      if (doc is null) { message = "No active document. Open a Revit model before exporting."; return Result.Failed; }

      var dialog = new ExportDialog(uidoc);
      // The Revit process's main window handle becomes the dialog's owner, so the dialog stays in
      // front of Revit.
      var owner  = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
      new System.Windows.Interop.WindowInteropHelper(dialog).Owner = owner;
      // A dialog result of false or null both count as cancellation.
      if (dialog.ShowDialog() != true) return Result.Cancelled;

      ExportResult result;
      // Exceptions thrown by the export become a Failed result carrying the exception text, while
      // a result with Ok false is reported in its own TaskDialog below.
      try { result = BimExporter.Run(doc, uidoc, dialog.Settings); }
      catch (Exception ex) { message = ex.Message; return Result.Failed; }

      if (!result.Ok)
      {
         TaskDialog.Show("bim-pdf Export Error", result.Error ?? "Export failed.");
         return Result.Failed;
      }

      string summary = $"Exported {result.SheetCount} sheet(s)\nOutput: {result.OutDir}";
      // A packaged PDF path takes precedence, and the sidecar folder is mentioned only when no
      // packaged file was produced.
      if (result.PackedPath != null)
         summary += "\n\nPackaged PDF (opens in any viewer, carries the BIM layer):\n"
                  + result.PackedPath;
      else if (result.SidecarDir != null)
         summary += "\n\nSidecar JSON files written to:\n" + result.SidecarDir;

      TaskDialog.Show("bim-pdf Export Complete", summary);

      if (dialog.Settings.OpenWhenDone)
      {
         // Explorer selects the packaged PDF when it exists, otherwise opens the output folder.
         // Errors starting Explorer are swallowed, so the command still returns Succeeded.
         try
         {
            if (result.PackedPath != null && File.Exists(result.PackedPath))
               System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{result.PackedPath}\"");
            else if (Directory.Exists(result.OutDir))
               System.Diagnostics.Process.Start("explorer.exe", $"\"{result.OutDir}\"");
         }
         catch { /* no explorer */ }
      }

      // Reached only after a successful export, whether or not Explorer opened.
      return Result.Succeeded;
   }
}
