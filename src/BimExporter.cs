/*
 * Exports a chosen set of Revit sheets to PDF through Revit's own exporter and, unless BIM output
 * is turned off, builds sidecar JSON from the same sheets and packs it into the written PDF. Run
 * resolves the sheets with SelectSheets, then calls ExportSet either once for a combined file or
 * once per sheet. ExportSet exports the sheets, opens the PDF to read page MediaBoxes, runs
 * CollectBim, writes files with WriteSidecars and hands them to PdfBimPacker.Embed. CollectBim
 * numbers pages 1-based by position in the sheet list, which are the same keys ReadMediaBoxes
 * uses, so each mark is placed on the page at its sheet's index.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BimPdfAddin
{
    /// <summary>
    /// Orchestrates a Revit PDF export (via the native PDFExportOptions API) and,
    /// optionally, a BIM sidecar pass: collects elements, levels, scales and title
    /// block data, and writes sidecar JSON files that are then packed into the PDF.
    /// </summary>
    public static partial class BimExporter
    {
        // Revit internal units -> metric.
        private const double FT_TO_M = 0.3048;
        /// <summary>
        /// Area and volume factors are the square and cube of 0.3048 m per foot, e.g. 0.3048 ×
        /// 0.3048 = 0.09290304.
        /// </summary>
        private const double FT2_TO_M2 = 0.09290304;
        private const double FT3_TO_M3 = 0.028316846592;
        /// <summary>
        /// One sheet foot is 12 inches of paper, and 12 × 72 points per inch gives 864, so a 1.5 ft
        /// offset becomes 1296 pt.
        /// </summary>
        private const double FT_TO_PT = 864.0; // print inches * 72

        /// <summary>
        /// Holds the payloads for one export. Elements and Marks are always created, while Scales,
        /// Titleblock and Levels stay null unless CollectBim fills them, and WriteSidecars writes
        /// no file for a null payload.
        /// </summary>
        private sealed class SidecarDocs
        {
            public ElementsDocument Elements = new ElementsDocument();
            public MarksDocument Marks = new MarksDocument();
            public ScalesDocument Scales;
            public TitleblockDocument Titleblock;
            public LevelsDocument Levels;
        }

        /// <summary>Entry point. Failures are reported through the returned result.</summary>
        public static ExportResult Run(Document doc, UIDocument uidoc, ExportSettings settings)
        {
            // An empty result covers every cause, such as an unknown set name, an active view that
            // is not a sheet, or sheet numbers that match nothing. It ends the run before any
            // folder is created.
            var sheets = SelectSheets(doc, uidoc, settings);
            if (sheets.Count == 0)
            {
                return new ExportResult
                {
                    Ok = false,
                    Error = "No sheets matched the selection. Check sheet numbers or sheet set name.",
                };
            }

            // The output folder is created up front so both the per-sheet and combined paths can
            // export into it; an existing folder is left as is.
            Directory.CreateDirectory(settings.OutDir);

            if (!settings.CombineSheets)
            {
                // One PDF per sheet: reuse the single-sheet path for each sheet.
                int done = 0;
                string lastErr = null;
                foreach (var s in sheets)
                {
                    // Each sheet gets its own ExportSet call named after its sanitized sheet
                    // number, and that name also names its sidecars folder.
                    var r = ExportSet(doc, new List<ViewSheet> { s }, settings, SafeFileName(s.SheetNumber));
                    if (r.Ok)
                    {
                        done++;
                    }
                    else
                    {
                        // Keep going; report how many exported and the first failure.
                        lastErr ??= r.Error;
                    }
                }
                // The batch counts as successful if at least one sheet exported, and an error is
                // reported only when none did. Partial failures therefore show only through
                // SheetCount being lower than the number of selected sheets.
                return new ExportResult
                {
                    Ok = done > 0,
                    SheetCount = done,
                    OutDir = settings.OutDir,
                    Error = done == 0 ? lastErr ?? "All per-sheet exports failed." : null,
                };
            }

            // Combined mode exports every selected sheet into one file named from
            // settings.FileName, or "export" when it is blank.
            return ExportSet(doc, sheets, settings, SafeFileName(string.IsNullOrWhiteSpace(settings.FileName) ? "export" : settings.FileName));
        }

        /// <summary>Exports one combined PDF for a sheet set, then optionally sidecars/packs.</summary>
        private static ExportResult ExportSet(Document doc, List<ViewSheet> sheets, ExportSettings settings, string fileName)
        {
            // Combine is set even for a single sheet so Revit is asked for one file named
            // fileName. The other options come from the user's settings through the Map helpers,
            // and crop boundaries, scope boxes and reference planes are hidden from the print.
            var opts = new PDFExportOptions
            {
                Combine = true,
                FileName = fileName,
                StopOnError = false,
                ExportQuality = MapRasterQuality(settings.RasterQuality),
                ColorDepth = MapColor(settings.Color),
                PaperOrientation = MapOrientation(settings.Orientation),
                PaperFormat = MapPaperSize(settings.PaperSize),
                PaperPlacement = PaperPlacementType.Center,
                ZoomType = Autodesk.Revit.DB.ZoomType.FitToPage,
                HideCropBoundaries = true,
                HideScopeBoxes = true,
                HideReferencePlane = true,
            };

            var ids = sheets.Select(s => s.Id).ToList();

            // 1. Native Revit PDF export.
            bool exported = doc.Export(settings.OutDir, ids, opts);
            // A false return stops here with no BIM pass, since there is no PDF to read or pack.
            if (!exported)
            {
                return new ExportResult
                {
                    Ok = false,
                    Error = "Revit export returned false. Check that the model is saved and views are not corrupted.",
                    OutDir = settings.OutDir,
                };
            }

            // With NoBim set, the native PDF is the whole result and no PDF is opened.
            if (settings.NoBim)
            {
                return new ExportResult { Ok = true, SheetCount = sheets.Count, OutDir = settings.OutDir };
            }

            // 2. Optional BIM pass: emit sidecars, then pack them via the embed step.
            var pdfPath = Path.Combine(settings.OutDir, fileName + ".pdf");
            // Fall back to a prefix scan when the exact file name is not found.
            if (!File.Exists(pdfPath))
            {
                // FirstOrDefault yields null when nothing matches, which the next check treats as
                // a finished export without sidecars.
                pdfPath = Directory.GetFiles(settings.OutDir, fileName + "*.pdf").FirstOrDefault();
            }
            if (pdfPath == null)
            {
                return new ExportResult { Ok = true, SheetCount = sheets.Count, OutDir = settings.OutDir }; // export succeeded, no bim pass possible
            }

            // Read MediaBox to map sheet feet to PDF points.
            PdfDocument inputDoc = null;
            try
            {
                // Modify mode keeps the document editable so the same instance can later receive
                // the embedded files and be saved over pdfPath. Any failure to open leaves
                // inputDoc null.
                inputDoc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify);
            }
            catch
            {
                // unreadable PDF: no media boxes, no packing.
            }
            // Without a readable PDF the media box map is empty, so CollectBim converts no marks
            // and marks.json is not written, though the other sidecars still are.
            var mediaBoxes = inputDoc != null
                ? ReadMediaBoxes(inputDoc)
                : new Dictionary<int, (double x1, double y1, double x2, double y2)>();

            var docs = CollectBim(doc, sheets, settings.Sidecars, mediaBoxes);

            // Sidecars go into a folder per export name under sidecars/. Per-sheet exports into
            // the same output folder therefore keep separate files, and cleaning up one leaves the
            // others alone.
            var sidecarDir = Path.Combine(settings.OutDir, "sidecars", fileName);
            Directory.CreateDirectory(sidecarDir);
            var written = WriteSidecars(docs, sidecarDir);

            // Packing is skipped when it was turned off, when nothing was written, or when the PDF
            // could not be opened. The sidecars then stay on disk and their folder is reported.
            if (settings.NoPack || written.Count == 0 || inputDoc == null)
            {
                inputDoc?.Dispose();
                return new ExportResult
                {
                    Ok = true,
                    SheetCount = sheets.Count,
                    OutDir = settings.OutDir,
                    SidecarDir = sidecarDir,
                };
            }

            // 3. Pack sidecars into the PDF (PdfSharp, pure .NET). On any failure the
            //    native PDF stands alone with sidecars next to it -- still usable.
            bool packed = false;
            try
            {
                PdfBimPacker.Embed(inputDoc, written);
                // The native PDF is replaced only after Embed has returned. Because packed is set
                // last, an exception in either call leaves it false.
                inputDoc.Save(pdfPath);
                packed = true;
            }
            catch
            {
                // ignored: degrade gracefully, sidecars remain on disk.
            }
            finally
            {
                // Disposal runs whether or not packing succeeded, releasing the PDF before any
                // cleanup.
                inputDoc.Dispose();
            }

            if (packed)
            {
                // Embed step succeeded: the loose sidecars are now redundant.
                CleanupSidecars(sidecarDir);
                // A packed result reports PackedPath and no SidecarDir, since the loose files were
                // just removed.
                return new ExportResult { Ok = true, SheetCount = sheets.Count, OutDir = settings.OutDir, PackedPath = pdfPath };
            }
            return new ExportResult { Ok = true, SheetCount = sheets.Count, OutDir = settings.OutDir, SidecarDir = sidecarDir };
        }

        /// <summary>Removes loose sidecar files and the sidecars/&lt;name&gt; dir; prunes the
        /// sidecars/ parent only if it is empty, so other combined exports survive.
        /// Best-effort: a locked/missing file never fails the export.</summary>
        private static void CleanupSidecars(string sidecarDir)
        {
            // The recursive delete removes the files and the folder together. Errors are swallowed
            // so cleanup never changes the export result.
            try { if (Directory.Exists(sidecarDir)) Directory.Delete(sidecarDir, true); } catch { }
            try
            {
                // The parent is the sidecars folder. It is deleted only when empty, since a
                // non-recursive Directory.Delete also throws on a folder that still has content.
                var parent = Directory.GetParent(sidecarDir)?.FullName;
                if (parent != null && Directory.Exists(parent)
                    && !Directory.EnumerateFileSystemEntries(parent).Any())
                {
                    Directory.Delete(parent);
                }
            }
            catch { }
        }

        /// <summary>Filesystem-safe single token: illegal chars become '_'; empty/whitespace becomes "sheet".</summary>
        public static string SafeFileName(string s)
        {
            // Every character the platform rejects in file names is replaced, e.g. "A/101" becomes
            // "A_101" because '/' is among the invalid characters.
            foreach (var bad in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(bad, '_');
            }
            return string.IsNullOrWhiteSpace(s) ? "sheet" : s;
        }

        /// <summary>Resolves the sheet list for this run. Public so the export host can
        /// resolve sheets up-front without driving a full export.</summary>
        public static List<ViewSheet> ResolveSheets(Document doc, UIDocument uidoc, ExportSettings settings)
            => SelectSheets(doc, uidoc, settings);

        private static List<ViewSheet> SelectSheets(Document doc, UIDocument uidoc, ExportSettings settings)
        {
            // Placeholder sheets are excluded from every mode except ActiveView, which takes the
            // active view directly.
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .ToList();

            switch (settings.SelectionMode)
            {
                case SheetSelectionMode.AllSheets:
                    // Ordering uses the default string comparer, so it is textual: "A-10" sorts
                    // before "A-2".
                    return all.OrderBy(s => s.SheetNumber).ToList();
                case SheetSelectionMode.ActiveView:
                    // Returns an empty list when the active view is not a sheet, which Run reports
                    // as no matching sheets.
                    return uidoc.ActiveView is ViewSheet s ? new List<ViewSheet> { s } : new List<ViewSheet>();
                case SheetSelectionMode.NamedSet:
                    return SelectBySheetSet(doc, all, settings.SheetSetName ?? "");
                case SheetSelectionMode.Individual:
                    // Membership is tested for each collected sheet, so repeated or differently
                    // cased numbers in the selection still yield each sheet once. Numbers that
                    // match no sheet are ignored.
                    return all.Where(s => settings.SelectedSheetNumbers.Any(n => string.Equals(n, s.SheetNumber, StringComparison.OrdinalIgnoreCase))).OrderBy(s => s.SheetNumber).ToList();
                default:
                    return all.OrderBy(s => s.SheetNumber).ToList();
            }
        }

        private static List<ViewSheet> SelectBySheetSet(Document doc, List<ViewSheet> allSheets, string setName)
        {
            // The set is found by case-insensitive name; if several match, the first one the
            // collector returns is used.
            var set = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>()
                .FirstOrDefault(v => string.Equals(v.Name, setName, StringComparison.OrdinalIgnoreCase));
            if (set == null) return new List<ViewSheet>();
            // Views in the set that are not non-placeholder sheets are dropped by the filter
            // below, and the result follows sheet number order rather than the set's own order.
            var setIds = set.Views.Cast<View>().Select(v => v.Id).ToHashSet();
            return allSheets.Where(s => setIds.Contains(s.Id)).OrderBy(s => s.SheetNumber).ToList();
        }

        /// <summary>Walks sheets -> viewports -> views -> elements and builds the
        /// BIM documents. Only model-category elements are collected. Scales,
        /// titleblock and levels are only built when their sidecar is requested.</summary>
        private static SidecarDocs CollectBim(
            Document doc,
            List<ViewSheet> sheets,
            HashSet<string> sidecars,
            Dictionary<int, (double x1, double y1, double x2, double y2)> mediaBoxes)
        {
            // Levels in printed-space mapping.
            var lvlByRevitId = new Dictionary<long, (string id, string name)>();
            var levelsDoc = new LevelsDocument();
            var allLevels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
            // All levels in the document are numbered by ascending elevation, whichever sheets are
            // exported: the lowest gets "level-0001", the next "level-0002". The map lets
            // BuildElement refer to a level by this id and name.
            for (int i = 0; i < allLevels.Count; i++)
            {
                var l = allLevels[i];
                var id = $"level-{(i + 1):0000}";
                lvlByRevitId[l.Id.Value] = (id, l.Name);
                // The elevation is converted from feet and rounded to four decimals, e.g. 10 ft ×
                // 0.3048 = 3.048 m.
                levelsDoc.Levels.Add(new BimLevel
                {
                    Id = id,
                    Name = l.Name,
                    Elevation = new Quantity { Value = Math.Round(l.Elevation * FT_TO_M, 4), Unit = "m" },
                });
            }

            // Keeps one record per element id across all sheets and viewports.
            var elementRecords = new Dictionary<long, BimElement>();
            // Marks: smallest bbox per (page, elementId) in sheet feet.
            var markBestArea = new Dictionary<(int page, long eid), (double[] bbox, double area, string viewType)>();

            for (int si = 0; si < sheets.Count; si++)
            {
                var sheet = sheets[si];
                // Pages are numbered 1-based by position in sheets, the same numbering
                // ReadMediaBoxes uses for PDF pages.
                int page = si + 1;
                foreach (var vpId in sheet.GetAllViewports())
                {
                    if (doc.GetElement(vpId) is not Viewport vp) continue;
                    if (doc.GetElement(vp.ViewId) is not View view) continue;
                    // Only cropped views are read, because the projection below needs the crop
                    // box. Elements seen only in uncropped views, or in views with a non-positive
                    // scale, get no record or mark.
                    if (!view.CropBoxActive) continue;

                    // Model -> sheet mapping via the crop box transform: element
                    // coords are brought into crop-local space and projected onto
                    // the sheet around the viewport's box center.
                    var crop = view.CropBox;
                    // The inverted crop transform maps model coordinates into the crop box's own
                    // coordinate system, where its Min and Max are expressed.
                    var t = crop.Transform.Inverse;
                    double scale = view.Scale;
                    if (scale <= 0) continue;
                    var vpCenter = vp.GetBoxCenter();
                    // vcx and vcy are the crop box center in that crop-local space, and this
                    // center is placed at the viewport's box center on the sheet.
                    double vcx = (crop.Min.X + crop.Max.X) / 2.0;
                    double vcy = (crop.Min.Y + crop.Max.Y) / 2.0;

                    var viewType = CategoryMap.ViewTypeOf(view.ViewType);
                    // Iterate all non-type elements in the view.
                    var fec = new FilteredElementCollector(doc, vp.ViewId).WhereElementIsNotElementType();
                    foreach (var el in fec)
                    {
                        // Model categories only.
                        var cat = el.Category;
                        if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                        var bbox = el.get_BoundingBox(null);
                        if (bbox == null) continue;
                        // Project all eight corners into crop-local space and take their extent:
                        // under a crop rotated by a non-right angle, two opposite corners do not
                        // bound the element.
                        var pts = new[] { bbox.Min.X, bbox.Max.X }.SelectMany(x => new[] { bbox.Min.Y, bbox.Max.Y }
                            .SelectMany(y => new[] { bbox.Min.Z, bbox.Max.Z }.Select(z => t.OfPoint(new XYZ(x, y, z))))).ToList();
                        var lo = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                        var hi = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
                        // The sheet position is the viewport center plus the crop-local offset
                        // divided by the view scale. At scale 100, a point 50 ft right of the crop
                        // center lands 0.5 ft right of the viewport center.
                        double sx = vpCenter.X + (Math.Min(lo.X, hi.X) - vcx) / scale;
                        double sy = vpCenter.Y + (Math.Min(lo.Y, hi.Y) - vcy) / scale;
                        double sxb = vpCenter.X + (Math.Max(lo.X, hi.X) - vcx) / scale;
                        double syb = vpCenter.Y + (Math.Max(lo.Y, hi.Y) - vcy) / scale;
                        double area = Math.Abs((sxb - sx) * (syb - sy));

                        var key = (page, el.Id.Value);
                        // Zero-area boxes, e.g. an element seen edge-on, produce no mark, although
                        // the element is still recorded below.
                        if (area > 0)
                        {
                            // When an element appears in several viewports on one page, the
                            // smallest sheet box wins, together with that viewport's view type.
                            if (!markBestArea.TryGetValue(key, out var prev) || area < prev.area)
                            {
                                markBestArea[key] = (
                                    new double[] { sx, sy, sxb, syb },
                                    area,
                                    viewType
                                );
                            }
                        }

                        // BuildElement runs for every occurrence, but TryAdd keeps only the record
                        // from the first sheet and viewport where the element was met.
                        elementRecords.TryAdd(el.Id.Value, BuildElement(doc, el, cat, lvlByRevitId));
                    }
                }
            }

            // ProjectId and DocumentId use the saved path, or the title when the document has no
            // path. Different prefixes make the two ids differ. Elements are sorted by their Id
            // parsed as a number, so "9" comes before "10".
            var docs = new SidecarDocs
            {
                Elements = new ElementsDocument
                {
                    Meta = new BimMeta
                    {
                        ProjectId = Uuid5.From("project:" + (doc.PathName.Length > 0 ? doc.PathName : doc.Title)),
                        DocumentId = Uuid5.From("document:" + (doc.PathName.Length > 0 ? doc.PathName : doc.Title)),
                        ExportedAt = DateTime.UtcNow.ToString("o"),
                        Producer = "bim-pdf-addin/" + ProducerVersion(),
                    },
                    Source = new BimSource { Version = RevitYear(doc) },
                    Elements = elementRecords.Values.OrderBy(e => long.Parse(e.Id)).ToList(),
                }
            };

            // Convert sheet feet to PDF points via the page's MediaBox,
            // clamped to the page bounds.
            foreach (var ((page, eid), (raw, _area, viewType)) in markBestArea)
            {
                // Marks on pages without a media box are dropped, which covers every mark when the
                // PDF could not be read.
                if (!mediaBoxes.TryGetValue(page, out var mb)) continue;
                // Each coordinate is scaled to points, offset by the media box origin and clamped
                // into the page. With a box from 0 to 2592 pt, a raw x of 1.5 ft gives 1296 pt,
                // while 4 ft would give 3456 pt and be clamped to 2592. No y flip is applied.
                double x1 = Math.Min(Math.Max(raw[0] * FT_TO_PT + mb.x1, mb.x1), mb.x2);
                double y1 = Math.Min(Math.Max(raw[1] * FT_TO_PT + mb.y1, mb.y1), mb.y2);
                double x2 = Math.Min(Math.Max(raw[2] * FT_TO_PT + mb.x1, mb.x1), mb.x2);
                double y2 = Math.Min(Math.Max(raw[3] * FT_TO_PT + mb.y1, mb.y1), mb.y2);
                docs.Marks.Marks.Add(new Mark
                {
                    ElementId = eid.ToString(),
                    Page = page,
                    Bbox = new double[] { Math.Round(x1, 2), Math.Round(y1, 2), Math.Round(x2, 2), Math.Round(y2, 2) },
                    ViewType = viewType,
                });
            }
            // Dictionary enumeration order is not defined, so marks are sorted by page and numeric
            // element id to give a stable file.
            docs.Marks.Marks = docs.Marks.Marks.OrderBy(m => m.Page).ThenBy(m => long.Parse(m.ElementId)).ToList();

            // Scales sidecar: one ratio per exported sheet.
            if (sidecars.Contains("scales"))
            {
                var scalesDoc = new ScalesDocument();
                for (int i = 0; i < sheets.Count; i++)
                {
                    // Page-level scale: take the first viewport whose view has a
                    // positive scale. Documents per-page so multi-viewport sheets
                    // don't clobber each other.
                    var sheet = sheets[i];
                    // Unlike the marks pass, this does not require an active crop box. A sheet
                    // with no viewport of positive scale gets no entry.
                    var v = sheet.GetAllViewports()
                        .Select(id => doc.GetElement(id) as Viewport)
                        .Where(x => x != null)
                        .Select(vp => doc.GetElement(vp.ViewId) as View)
                        .FirstOrDefault(x => x != null && x.Scale > 0);
                    if (v != null)
                    {
                        // Keys are 1-based page numbers as strings, matching the mark page
                        // numbering.
                        scalesDoc.Pages[(i + 1).ToString()] = new PageScale
                        {
                            Type = "ratio",
                            Ratio = v.Scale,
                            Unit = "in",
                        };
                    }
                }
                // If no sheet had a scale, Scales stays null and scales.json is not written.
                if (scalesDoc.Pages.Count > 0) docs.Scales = scalesDoc;
            }

            if (sidecars.Contains("titleblock"))
            {
                var proj = doc.ProjectInformation;
                // A blank project name or number becomes null and is then omitted from the JSON by
                // JsonOpts.
                var tb = new TitleblockDocument
                {
                    ProjectName = NullIfEmpty(proj?.Name),
                    ProjectNumber = NullIfEmpty(proj?.Number),
                };
                for (int i = 0; i < sheets.Count; i++)
                {
                    var s = sheets[i];
                    tb.Sheets.Add(new TitleBlockSheet
                    {
                        Page = i + 1,
                        SheetNumber = s.SheetNumber,
                        SheetName = s.Name,
                    });
                }
                docs.Titleblock = tb;
            }

            // The level list is built on every run because BuildElement uses its ids, but it is
            // written only when requested and not empty.
            if (sidecars.Contains("levels") && levelsDoc.Levels.Count > 0)
            {
                docs.Levels = levelsDoc;
            }

            return docs;
        }

        // ----- helpers --------------------------------------------------------

        private static Quantity Quant(Element e, BuiltInParameter bip, double factor, string unit)
        {
            // Returns null for a missing parameter, one without a value, a non-double storage type
            // or a value of exactly zero, so absent and zero quantities look the same. Otherwise
            // the value is converted and rounded, e.g. 2 ft² with FT2_TO_M2 gives 0.1858 m².
            var p = e.get_Parameter(bip);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
            double v = p.AsDouble();
            if (v == 0) return null;
            return new Quantity { Value = Math.Round(v * factor, 4), Unit = unit };
        }


        private static List<string> WriteSidecars(SidecarDocs docs, string dir)
        {
            var written = new List<string>();
            // Write serializes the payload's runtime type, skips null payloads and records each
            // path in call order; this list is what the packer receives.
            void Write(string name, object payload)
            {
                if (payload == null) return;
                var path = Path.Combine(dir, name);
                File.WriteAllText(path, JsonSerializer.Serialize(payload, payload.GetType(), JsonOpts));
                written.Add(path);
            }
            Write("elements.json", docs.Elements);
            // marks.json is written only when at least one mark survived conversion. elements.json
            // is written even with no elements, since Elements is never null.
            Write("marks.json", docs.Marks.Marks.Count > 0 ? docs.Marks : null);
            Write("scales.json", docs.Scales);
            Write("titleblock.json", docs.Titleblock);
            Write("levels.json", docs.Levels);
            return written;
        }

        /// <summary>Returns each page's MediaBox as (x1, y1, x2, y2) in PDF points.</summary>
        private static Dictionary<int, (double x1, double y1, double x2, double y2)> ReadMediaBoxes(PdfDocument pdf)
        {
            var m = new Dictionary<int, (double, double, double, double)>();
            for (int i = 0; i < pdf.PageCount; i++)
            {
                var rect = pdf.Pages[i].MediaBox;
                // Keys are 1-based page numbers, so the first page is key 1, matching the page
                // numbering in CollectBim.
                m[i + 1] = (rect.X1, rect.Y1, rect.X2, rect.Y2);
            }
            return m;
        }

        private static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        private static string ProducerVersion()
        {
            var v = typeof(BimExporter).Assembly.GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }

        /// <summary>
        /// Returns the Revit application's version number string, stored as the source version in
        /// the elements document.
        /// </summary>
        private static string RevitYear(Document doc) => doc.Application.VersionNumber;

        /// <summary>
        /// Null properties are left out of every sidecar, and the output is compact.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
        };

        /// <summary>
        /// Matching ignores case; any value other than "low" or "high" gets 300 DPI.
        /// </summary>
        private static PDFExportQualityType MapRasterQuality(string q) => q.ToLowerInvariant() switch
        {
            "low" => PDFExportQualityType.DPI72,
            "high" => PDFExportQualityType.DPI600,
            _ => PDFExportQualityType.DPI300,
        };

        /// <summary>
        /// Unrecognized values, including "color", get full color; "bw" selects black lines.
        /// </summary>
        private static ColorDepthType MapColor(string c) => c.ToLowerInvariant() switch
        {
            "grayscale" => ColorDepthType.GrayScale,
            "bw" => ColorDepthType.BlackLine,
            _ => ColorDepthType.Color,
        };

        /// <summary>
        /// Anything other than portrait or landscape lets Revit choose the orientation with Auto.
        /// </summary>
        private static PageOrientationType MapOrientation(string o) => o.ToLowerInvariant() switch
        {
            "portrait" => PageOrientationType.Portrait,
            "landscape" => PageOrientationType.Landscape,
            _ => PageOrientationType.Auto,
        };

        /// <summary>
        /// Names are compared upper-cased, so "a3" and "11x17" match. Unknown sizes fall back to
        /// ExportPaperFormat.Default.
        /// </summary>
        private static ExportPaperFormat MapPaperSize(string size) => size.ToUpperInvariant() switch
        {
            "LETTER" => ExportPaperFormat.Letter,
            "11X17" => ExportPaperFormat.Size11x17,
            "A0" => ExportPaperFormat.A0,
            "A1" => ExportPaperFormat.A1,
            "A2" => ExportPaperFormat.A2,
            "A3" => ExportPaperFormat.A3,
            "A4" => ExportPaperFormat.A4,
            _ => ExportPaperFormat.Default,
        };

    }
}
