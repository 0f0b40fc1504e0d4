/*
 * Exports a single Revit sheet as a PNG into its own subfolder of a temp root. It returns the
 * image path, or null when the export throws or leaves no PNG behind.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BimPdfAddin;

public static class SheetPreviewRenderer
{
    public static string? RenderSheetToPng(Document doc, ElementId sheetId, string tempRoot, int slot, int pixelSize)
    {
        var outDir = Path.Combine(tempRoot, "sheet-" + slot);
        try
        {
            // The folder is cleared first so the later PNG search cannot pick up a file left by an
            // earlier render in the same slot.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, recursive: true);
            Directory.CreateDirectory(outDir);

            // The PNG's exact file name is not built here, so it is found by a search after the
            // export. PixelSize sets the image width because the fit direction is horizontal.
            var opts = new ImageExportOptions
            {
                ExportRange            = ExportRange.SetOfViews,
                ZoomType               = ZoomFitType.FitToPage,
                PixelSize              = pixelSize,
                FitDirection           = FitDirectionType.Horizontal,
                ImageResolution        = ImageResolution.DPI_72,
                HLRandWFViewsFileType  = ImageFileType.PNG,
                ShadowViewsFileType    = ImageFileType.PNG,
                FilePath               = Path.Combine(outDir, "preview"),
            };
            opts.SetViewsAndSheets(new List<ElementId> { sheetId });
            doc.ExportImage(opts);
        }
        catch
        {
            // Any failure, including the folder delete or create, yields null rather than an
            // exception.
            return null;
        }

        if (!Directory.Exists(outDir)) return null;
        return Directory.GetFiles(outDir, "*.png").FirstOrDefault();
    }
}
