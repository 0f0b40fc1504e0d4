// Stand-in for the Revit API's export options (Revit is a host program and is not available here).

namespace Autodesk.Revit.DB;

public enum PDFExportQualityType { DPI72, DPI300, DPI600 }
public enum ColorDepthType { Color, GrayScale, BlackLine }
public enum PageOrientationType { Auto, Portrait, Landscape }
public enum ExportPaperFormat { Default, Letter, Size11x17, A0, A1, A2, A3, A4 }
/// <summary>
/// Revit also offers LowerLeft; this stub keeps only Center.
/// </summary>
public enum PaperPlacementType { Center }
public enum ZoomType { FitToPage }

public sealed class PDFExportOptions
{
    public bool Combine { get; set; }
    public string FileName { get; set; } = "";
    public bool StopOnError { get; set; }
    public PDFExportQualityType ExportQuality { get; set; }
    public ColorDepthType ColorDepth { get; set; }
    public PageOrientationType PaperOrientation { get; set; }
    public ExportPaperFormat PaperFormat { get; set; }
    public PaperPlacementType PaperPlacement { get; set; }
    public ZoomType ZoomType { get; set; }
    public bool HideCropBoundaries { get; set; }
    public bool HideScopeBoxes { get; set; }
    public bool HideReferencePlane { get; set; }
}

public enum ExportRange { SetOfViews }
public enum ZoomFitType { FitToPage }
public enum FitDirectionType { Horizontal }
public enum ImageResolution { DPI_72 }
public enum ImageFileType { PNG }

public sealed class ImageExportOptions
{
    internal IList<ElementId> ViewsAndSheets { get; private set; } = new List<ElementId>();
    public ExportRange ExportRange { get; set; }
    public ZoomFitType ZoomType { get; set; }
    public int PixelSize { get; set; }
    public FitDirectionType FitDirection { get; set; }
    public ImageResolution ImageResolution { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public string FilePath { get; set; } = "";
    public void SetViewsAndSheets(IList<ElementId> views) { ViewsAndSheets = views; }
}
