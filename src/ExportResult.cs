namespace BimPdfAddin;

/// <summary>
/// Outcome of BimExporter.Run. Error is set only when Ok is false; PackedPath is set when the
/// sidecars were packed into the PDF, SidecarDir when they were left on disk instead.
/// </summary>
public sealed class ExportResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int SheetCount { get; set; }
    public string? OutDir { get; set; }
    public string? SidecarDir { get; set; }
    public string? PackedPath { get; set; }
}
