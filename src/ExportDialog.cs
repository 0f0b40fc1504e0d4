/*
 * Collects PDF export options for Revit sheets in a WPF window and shows a live, paged preview of
 * the sheets the current choices resolve to. Each selection change re-resolves the sheet list
 * through BuildSettingsFromUi and BimExporter.ResolveSheets, then restarts a debounce timer whose
 * tick calls RenderCurrent. Rendered PNGs go into a per-dialog temp folder and are cached by sheet
 * id; a render token discards stale queued renders. UpdateOutputUi validates folder, file name and
 * sheet count after each relevant change and enables Export only when all pass. Ok_Click rebuilds
 * the settings, persists folder and open-when-done, and closes with DialogResult true, which
 * triggers temp-folder cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using WpfMedia = System.Windows.Media;
using WpfImaging = System.Windows.Media.Imaging;

namespace BimPdfAddin
{
    // Export dialog: renders the selected sheet to a raster and shows it inside a paper frame sized
    // from the chosen paper size/orientation, so the user sees where the sheet sits on paper.
    public partial class ExportDialog : Window
    {
        private const int PreviewPixels = 1200; // raster size passed to the preview renderer

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly System.Windows.Threading.DispatcherTimer _debounce;
        /// <summary>
        /// A GUID in the folder name gives each dialog instance its own preview directory; Cleanup
        /// deletes it recursively when the window closes.
        /// </summary>
        private readonly string _tempRoot = Path.Combine(Path.GetTempPath(), "bimpdf-preview-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps a sheet's element id value to the PNG path returned for it, so paging back to a
        /// sheet reuses the file instead of rendering again.
        /// </summary>
        private readonly Dictionary<long, string> _cache = new Dictionary<long, string>();

        private List<ViewSheet> _previewSheets = new List<ViewSheet>();
        private int _previewIndex;
        /// <summary>
        /// Incremented by every RenderCurrent call; a queued render compares its captured copy
        /// against this to know whether it is still the latest request.
        /// </summary>
        private int _renderToken;
        /// <summary>
        /// Start at 1 rather than 0 so the Default paper frame never gets a zero size before the
        /// first image loads.
        /// </summary>
        private double _imgW = 1, _imgH = 1; // last rendered bitmap pixel size (paper-frame aspect base)
        private readonly AppSettings _appSettings = AppSettings.Load(); // remembered output folder and open-when-done

        // Settings chosen in the dialog; set when the user confirms.
        public ExportSettings Settings { get; private set; } = new ExportSettings();

        public ExportDialog(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            InitializeComponent();
            PopulateSheetSets(_doc);
            PopulateSheets(_doc);
            InitDestinationDefaults();

            // Controls raised during InitializeComponent see _debounce as null, because it is only
            // created here; PreviewInput_Changed relies on that to skip work while the XAML loads.
            _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            // One-shot: the tick stops the timer, so a burst of changes yields a single render 350
            // ms after the last one.
            _debounce.Tick += delegate
            {
                _debounce.Stop();
                RenderCurrent();
            };
            // The constructor renders nothing; the first sheet list and preview are built once the
            // window has loaded.
            Loaded += delegate
            {
                RefreshPreviewList();
                RenderCurrent();
            };
            Closed += delegate { Cleanup(); };
        }

        // Remembered folder falls back to the current project's folder, then Documents.
        private void InitDestinationDefaults()
        {
            // Fallback order: an existing remembered folder, then the project file's folder if it
            // exists, then Documents. An unsaved project has an empty PathName and goes straight
            // to Documents.
            string folder = "";
            if (!string.IsNullOrWhiteSpace(_appSettings.LastOutputDir) && Directory.Exists(_appSettings.LastOutputDir))
                folder = _appSettings.LastOutputDir;
            else if (!string.IsNullOrWhiteSpace(_doc.PathName))
            {
                string d = Path.GetDirectoryName(_doc.PathName);
                if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d)) folder = d;
            }
            if (folder.Length == 0) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            TbFolder.Text = folder;
            TbFileName.Text = DefaultFileName();
            ChkOpenWhenDone.IsChecked = _appSettings.OpenWhenDone;
        }

        private string DefaultFileName()
        {
            // A saved project uses its file name without extension, an unsaved one its title; a
            // blank result becomes "export".
            string stem = !string.IsNullOrWhiteSpace(_doc.PathName)
                ? Path.GetFileNameWithoutExtension(_doc.PathName)
                : _doc.Title;
            if (string.IsNullOrWhiteSpace(stem)) stem = "export";
            foreach (string marker in new[] { "_detached", "_LOCAL" })
            {
                // Case-insensitive cut at the first occurrence of each marker, tried in order;
                // "Tower_LOCAL" becomes "Tower". A marker at index 0 is kept, so the stem never
                // becomes empty here.
                int i = stem.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (i > 0) stem = stem.Substring(0, i);
            }
            return BimExporter.SafeFileName(stem);
        }

        // ------------------------------------------------------------------ population

        private void PopulateSheetSets(Document doc)
        {
            // Names only are bound to the combo box, sorted alphabetically; the first set is
            // preselected so NamedSet mode has a value when the user switches to it.
            var sets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>()
                .OrderBy(v => v.Name).Select(v => v.Name).ToList();
            CbSheetSet.ItemsSource = sets;
            if (sets.Count > 0) CbSheetSet.SelectedIndex = 0;
        }

        // Individual mode: every non-placeholder sheet, by number, displayed as "Number - Name".
        private void PopulateSheets(Document doc)
        {
            // Each label starts with the sheet number followed by " - "; BuildSettingsFromUi
            // splits on that separator to recover the number.
            var labels = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber).Select(s => s.SheetNumber + " - " + s.Name).ToList();
            LbSheets.ItemsSource = labels;
        }

        // ------------------------------------------------------------------ events

        private void Selection_Changed(object sender, RoutedEventArgs e)
        {
            // Radio-button events can fire while the XAML is still being built and CbSheetSet is
            // not yet assigned.
            if (CbSheetSet == null) return;
            // Only the picker belonging to the checked mode stays usable; the other is disabled
            // but keeps its selection.
            CbSheetSet.IsEnabled = RbNamedSet.IsChecked == true;
            LbSheets.IsEnabled = RbIndividual.IsChecked == true;
            // The sheet list is refreshed at once, so navigation and Export state update
            // immediately, while the slower render waits for the debounce.
            RefreshPreviewList();
            SchedulePreview();
        }

        private void PreviewInput_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_debounce == null) return;
            RefreshPreviewList();
            SchedulePreview();
        }

        // ---------------------------------------------------------------- output path

        // Folder picker / save dialog seeded by the live text of Folder / File name (so browsing starts
        // where the user is, not at the persisted default). In combine mode the browse doubles as
        // "where to save": one dialog, folder + file name together.
        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            // An empty curDir leaves the dialog at its own default location instead of seeding it
            // with a path that does not exist.
            string curDir = Directory.Exists(TbFolder.Text.Trim()) ? TbFolder.Text.Trim() : "";
            if (ChkCombine.IsChecked == true)
            {
                string name = TbFileName.Text.Trim();
                var sfd = new SaveFileDialog
                {
                    Title = "Save bim-pdf as",
                    Filter = "PDF file (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = (name.Length > 0 ? name : "export") + ".pdf"
                };
                if (curDir.Length > 0) sfd.InitialDirectory = curDir;
                if (sfd.ShowDialog() == true)
                {
                    // GetDirectoryName can return null for a root path; the old folder text is
                    // then kept.
                    TbFolder.Text = Path.GetDirectoryName(sfd.FileName) ?? TbFolder.Text;
                    // The extension is dropped because UpdateOutputUi and the export add ".pdf"
                    // themselves; "C:\Out\job.pdf" yields folder "C:\Out" and name "job".
                    TbFileName.Text = Path.GetFileNameWithoutExtension(sfd.FileName);
                }
            }
            else
            {
                var ofd = new OpenFolderDialog { Title = "Select output folder" };
                if (curDir.Length > 0) ofd.InitialDirectory = curDir;
                if (ofd.ShowDialog() == true) TbFolder.Text = ofd.FolderName;
            }
            UpdateOutputUi();
        }

        private void Combine_Changed(object sender, RoutedEventArgs e) => UpdateOutputUi();
        private void Output_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateOutputUi();

        // Folder / File name row is only meaningful when combining; labels follow the mode. Export
        // validates the destination, so OK is disabled until the folder exists (and, when combining,
        // a file name is given) and there is something to export.
        private void UpdateOutputUi()
        {
            // Text and check events can arrive before all named controls exist; BtnExport being
            // null marks that state.
            if (BtnExport == null) return;
            bool combine = ChkCombine.IsChecked == true;
            LblFileName.Visibility = FileNameRow.Visibility = combine ? Visibility.Visible : Visibility.Collapsed;
            LblSaveTo.Text = combine ? "Save to:" : "Folder:";

            string folder = TbFolder.Text.Trim();
            bool folderOk = folder.Length > 0 && Directory.Exists(folder);
            string error = null;
            // Only the first failing rule sets the message: folder problems win over file-name
            // problems, which win over an empty sheet list.
            if (folder.Length == 0) error = "Choose an output folder.";
            else if (!folderOk) error = "That folder does not exist.";

            bool fnOk = true;
            string fileName = TbFileName.Text.Trim();
            if (combine)
            {
                if (fileName.Length == 0) { fnOk = false; if (error == null) error = "Enter a file name."; }
                else if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                { fnOk = false; if (error == null) error = "File name contains invalid characters."; }
            }

            // The preview list doubles as the count of sheets that will be exported.
            bool hasSheets = _previewSheets.Count > 0;
            if (!hasSheets && error == null) error = "No sheets match the current selection.";

            if (folderOk && combine && fnOk)
            {
                // Example: folder "C:\Out" and name "job" resolve to "C:\Out\job.pdf", with an
                // overwrite note if that file is already there.
                string path = Path.Combine(folder, fileName + ".pdf");
                TbResolved.Text = "-> " + path + (File.Exists(path) ? "   (will overwrite)" : "");
            }
            else if (folderOk && !combine && hasSheets)
            {
                // Shows at most three sample names plus ", ..." when more follow; five sheets give
                // three samples and "(5 files, named by sheet number)".
                var samples = _previewSheets.Take(3).Select(s => BimExporter.SafeFileName(s.SheetNumber) + ".pdf");
                string more = _previewSheets.Count > 3 ? ", ..." : "";
                TbResolved.Text = $"-> {folder}\\   {string.Join(", ", samples)}{more}   "
                    + $"({_previewSheets.Count} file{(_previewSheets.Count == 1 ? "" : "s")}, named by sheet number)";
            }
            else TbResolved.Text = "";

            TbOutputError.Text = error ?? "";
            TbOutputError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            // The file name matters only when combining; separate files are named from sheet
            // numbers.
            BtnExport.IsEnabled = folderOk && (!combine || fnOk) && hasSheets;
        }

        private void NoBim_Changed(object sender, RoutedEventArgs e)
        {
            if (BimPanel == null) return;
            BimPanel.IsEnabled = ChkNoBim.IsChecked != true; // greyed: sidecars don't apply at all
        }

        private void PaperOption_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdatePaperFrame();

        // ------------------------------------------------------- reactive preview

        // Re-resolve which sheets the preview will show from the dialog's current settings.
        private void RefreshPreviewList()
        {
            // Any exception while resolving is treated as no matching sheets, which disables
            // navigation and Export rather than breaking the dialog.
            try { _previewSheets = BimExporter.ResolveSheets(_doc, _uidoc, BuildSettingsFromUi()); }
            catch { _previewSheets = new List<ViewSheet>(); }
            // Keeps the current position when possible: index 5 with a new list of 3 sheets
            // becomes 2; an empty list resets to 0.
            _previewIndex = _previewSheets.Count == 0 ? 0 : Math.Clamp(_previewIndex, 0, _previewSheets.Count - 1);
            UpdateNav();
            UpdateOutputUi();
        }

        private void SchedulePreview()
        {
            // Stopping before starting restarts the full interval, so each new change pushes the
            // render back.
            _debounce.Stop();
            _debounce.Start();
        }

        private void UpdateNav()
        {
            int n = _previewSheets.Count;
            if (n == 0)
            {
                TbPageLabel.Text = "No sheets match the selection";
                // With nothing to show, all three navigation buttons are disabled together.
                BtnPrev.IsEnabled = BtnNext.IsEnabled = BtnRefresh.IsEnabled = false;
                return;
            }
            var sheet = _previewSheets[_previewIndex];
            TbPageLabel.Text = $"Sheet {_previewIndex + 1} of {n}   ({sheet.SheetNumber} - {sheet.Name})";
            BtnPrev.IsEnabled = _previewIndex > 0;
            BtnNext.IsEnabled = _previewIndex < n - 1;
            BtnRefresh.IsEnabled = true;
        }

        private void PrevSheet_Click(object sender, RoutedEventArgs e)
        {
            // Guards repeated clicks that arrive before UpdateNav has disabled the button.
            if (_previewIndex <= 0) return;
            _previewIndex--;
            UpdateNav();
            RenderCurrent();
        }

        private void NextSheet_Click(object sender, RoutedEventArgs e)
        {
            if (_previewIndex >= _previewSheets.Count - 1) return;
            _previewIndex++;
            UpdateNav();
            RenderCurrent();
        }

        private void RefreshPreview_Click(object sender, RoutedEventArgs e)
        {
            if (_previewSheets.Count == 0) return;
            // Removing the entry forces RenderCurrent past the cache check into a fresh render of
            // the same sheet.
            _cache.Remove(_previewSheets[_previewIndex].Id.Value); // drop the cached PNG, re-render fresh
            RenderCurrent();
        }

        // Render the currently selected sheet on demand (cached per sheet), fit-to-page.
        private void RenderCurrent()
        {
            // Each call takes a new token, so a queued render from an earlier call sees a
            // different value in its token check and returns without rendering. Rapid Prev/Next
            // clicks therefore render only the sheet the user stopped on.
            int token = ++_renderToken;
            if (_previewSheets.Count == 0)
            {
                ShowPlaceholder("No sheets match the current selection.");
                return;
            }
            var sheet = _previewSheets[_previewIndex];
            // The same id value is the cache key and, cast to int, the renderer's file slot.
            long key = sheet.Id.Value;
            if (_cache.TryGetValue(key, out string cached))
            {
                PreviewOverlay.Visibility = Visibility.Collapsed; // a superseded render won't hide it
                SetImage(cached);
                return;
            }
            PreviewOverlay.Visibility = Visibility.Visible; // "Rendering..." until the dispatch below completes
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            // Background priority runs the render after pending layout and drawing, so the overlay
            // set just above can appear first.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (token != _renderToken) return; // superseded while rendering
                // The renderer writes into _tempRoot, and the returned path is what SetImage
                // loads. The slot is the sheet's id, so rendering one sheet never clears another
                // sheet's cached PNG when the list changes and a list position is reused.
                string p = SheetPreviewRenderer.RenderSheetToPng(_doc, sheet.Id, _tempRoot, (int)key, PreviewPixels);
                // The returned path is cached before the second token check, so a render finished
                // after being superseded still saves work if the user comes back to that sheet.
                _cache[key] = p;
                if (token != _renderToken) return;
                PreviewOverlay.Visibility = Visibility.Collapsed;
                SetImage(p);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SetImage(string path)
        {
            // A null path or missing file means the render produced nothing; the message replaces
            // the image.
            if (path == null || !File.Exists(path))
            {
                ShowPlaceholder("Could not render this sheet.");
                return;
            }
            var bmp = new WpfImaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = WpfImaging.BitmapCacheOption.OnLoad; // release the file lock once decoded
            bmp.CreateOptions = WpfImaging.BitmapCreateOptions.IgnoreImageCache; // honour a re-render of the same path
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            bmp.Freeze();

            PreviewImage.Source = bmp;
            // Pixel size sets the aspect used by UpdatePaperFrame for Default size and Auto
            // orientation; zero dimensions are clamped to 1.
            _imgW = bmp.PixelWidth > 0 ? bmp.PixelWidth : 1;
            _imgH = bmp.PixelHeight > 0 ? bmp.PixelHeight : 1;
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            PreviewViewbox.Visibility = Visibility.Visible;
            UpdatePaperFrame();
        }

        private void ShowPlaceholder(string message)
        {
            PreviewOverlay.Visibility = Visibility.Collapsed;
            PreviewViewbox.Visibility = Visibility.Collapsed;
            PreviewImage.Source = null;
            PreviewPlaceholder.Text = message;
            PreviewPlaceholder.Visibility = Visibility.Visible;
        }

        // Size the frame from the paper dims (mm) + orientation: 'Auto' follows the image,
        // 'Default' has no intrinsic size so the frame matches the image aspect.
        private void UpdatePaperFrame()
        {
            if (PaperFrame == null) return;
            // Options are read from each item's Tag string; with nothing selected the size counts
            // as Default and orientation as Auto.
            string size = (CbPaperSize.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Default";
            string orient = (CbOrientation.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Auto";

            double w, h;
            if (size == "Default")
            {
                w = _imgW; h = _imgH;
            }
            else
            {
                var (a, b) = PaperDims(size); // portrait-orientation mm
                // Auto picks landscape only when the image is wider than tall; A4 with a 1200x848
                // image gives a 297 by 210 frame, with a 848x1200 image 210 by 297.
                bool landscape = orient == "Landscape" || (orient != "Portrait" && _imgW > _imgH);
                (w, h) = landscape ? (b, a) : (a, b);
            }
            PaperFrame.Width = w;
            PaperFrame.Height = h;
        }

        // ISO/common paper dims in mm (portrait orientation).
        private static (double, double) PaperDims(string tag) => tag switch
        {
            "Letter" => (215.9, 279.4),
            "Legal" => (215.9, 355.6),
            "11x17" => (279.4, 431.8),
            "A0" => (841, 1189),
            "A1" => (594, 841),
            "A2" => (420, 594),
            "A3" => (297, 420),
            _ => (210, 297), // A4 (and any default fallback)
        };

        // -------------------------------------------------------------------- misc

        private void Cleanup()
        {
            _debounce.Stop();
            // Deletion failures are swallowed, so closing the dialog never throws from here.
            try { if (Directory.Exists(_tempRoot)) Directory.Delete(_tempRoot, true); } catch { }
        }

        /// <summary>
        /// Builds a new settings object from the controls on every call; the preview list and
        /// Ok_Click both use it, so what is previewed matches what is exported.
        /// </summary>
        private ExportSettings BuildSettingsFromUi()
        {
            var s = new ExportSettings();
            if (RbActiveView.IsChecked == true) s.SelectionMode = SheetSelectionMode.ActiveView;
            else if (RbNamedSet.IsChecked == true) s.SelectionMode = SheetSelectionMode.NamedSet;
            else if (RbIndividual.IsChecked == true) s.SelectionMode = SheetSelectionMode.Individual;
            else s.SelectionMode = SheetSelectionMode.AllSheets;

            s.SheetSetName = CbSheetSet.SelectedItem as string;
            // Recovers sheet numbers from labels of the form "A101 - Plan" by taking the text
            // before the first " - ".
            s.SelectedSheetNumbers = LbSheets.SelectedItems.Cast<string>().Select(x => x.Split(" - ")[0].Trim()).ToList();
            s.OutDir = TbFolder.Text.Trim();
            s.FileName = TbFileName.Text.Trim();
            s.OpenWhenDone = ChkOpenWhenDone.IsChecked == true;

            s.PaperSize = (CbPaperSize.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Default";
            s.Orientation = (CbOrientation.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Auto";
            s.Color = (CbColor.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Color";
            s.RasterQuality = (CbRasterQuality.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Medium";
            s.CombineSheets = ChkCombine.IsChecked == true;
            s.NoBim = ChkNoBim.IsChecked == true;
            s.NoPack = ChkNoPack.IsChecked == true;

            // With NoBim set the sidecar list is left as a new ExportSettings holds it.
            if (!s.NoBim)
            {
                // Cleared first so the list holds exactly the boxes that are checked.
                s.Sidecars.Clear();
                if (ChkElements.IsChecked == true) s.Sidecars.Add("elements");
                if (ChkMarks.IsChecked == true) s.Sidecars.Add("marks");
                if (ChkScales.IsChecked == true) s.Sidecars.Add("scales");
                if (ChkLevels.IsChecked == true) s.Sidecars.Add("levels");
                if (ChkAnnotations.IsChecked == true) s.Sidecars.Add("annotations");
                if (ChkTitleblock.IsChecked == true) s.Sidecars.Add("titleblock");
            }
            return s;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var s = BuildSettingsFromUi();
            // Repeats the rules UpdateOutputUi uses to enable the button; on failure it refreshes
            // the messages and leaves the dialog open.
            bool fnOk = !s.CombineSheets || (s.FileName.Length > 0 && s.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
            bool ok = !string.IsNullOrWhiteSpace(s.OutDir) && Directory.Exists(s.OutDir) && fnOk && _previewSheets.Count > 0;
            if (!ok)
            {
                UpdateOutputUi();
                return;
            }

            // The folder and open-when-done choice are saved only after validation passes, so a
            // rejected attempt changes nothing on disk.
            _appSettings.LastOutputDir = s.OutDir;
            _appSettings.OpenWhenDone = s.OpenWhenDone;
            _appSettings.Save();

            Settings = s;
            // Setting DialogResult on a modal window closes it, which raises Closed and runs
            // Cleanup.
            DialogResult = true;
        }
    }
}
