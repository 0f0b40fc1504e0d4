// Stand-in for the Revit API's Document (Revit is a host program and is not available here).
// It keeps the elements added to it and "prints" views to PDF as blank pages with PDFsharp, and to
// images as blank PNG files.

using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using PdfSharp;
using PdfSharp.Pdf;

namespace Autodesk.Revit.DB;

public sealed class Document
{
    private readonly Dictionary<ElementId, Element> _elements = new();
    private long _nextId = 1;

    public string PathName { get; set; } = "";
    public string Title { get; set; } = "";
    public ProjectInfo ProjectInformation { get; set; } = new();
    public ApplicationServices.Application Application { get; set; } = new();

    internal IEnumerable<Element> Elements => _elements.Values;

    /// <summary>Gives the element the next free id and keeps it.</summary>
    public T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        _elements[element.Id] = element;
        return element;
    }

    public Element? GetElement(ElementId id) => _elements.GetValueOrDefault(id);

    /// <summary>Writes folder/FileName.pdf with one blank page per view.</summary>
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        using var pdf = new PdfDocument();
        foreach (var _ in viewIds)
        {
            var page = pdf.AddPage();
            if (PageSizeOf(options.PaperFormat) is PageSize size) page.Size = size;
            if (options.PaperOrientation == PageOrientationType.Landscape) page.Orientation = PageOrientation.Landscape;
        }
        pdf.Save(Path.Combine(folder, options.FileName + ".pdf"));
        return true;
    }

    private static PageSize? PageSizeOf(ExportPaperFormat format) => format switch
    {
        ExportPaperFormat.Letter => PageSize.Letter,
        ExportPaperFormat.Size11x17 => PageSize.Tabloid,
        ExportPaperFormat.A0 => PageSize.A0,
        ExportPaperFormat.A1 => PageSize.A1,
        ExportPaperFormat.A2 => PageSize.A2,
        ExportPaperFormat.A3 => PageSize.A3,
        ExportPaperFormat.A4 => PageSize.A4,
        _ => null,
    };

    /// <summary>Writes one blank white PNG, PixelSize wide and high, per view.</summary>
    public void ExportImage(ImageExportOptions options)
    {
        foreach (var id in options.ViewsAndSheets)
            WriteBlankPng($"{options.FilePath} - {id.Value}.png", options.PixelSize);
    }

    private static void WriteBlankPng(string path, int size)
    {
        // 8-bit greyscale rows, each led by filter byte 0.
        var rows = new byte[(size + 1) * size];
        for (int y = 0; y < size; y++) Array.Fill(rows, (byte)255, y * (size + 1) + 1, size);
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal)) zlib.Write(rows);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
        header[8] = 8;

        using var file = File.Create(path);
        file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        WriteChunk(file, "IHDR", header);
        WriteChunk(file, "IDAT", pixels.ToArray());
        WriteChunk(file, "IEND", Array.Empty<byte>());
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        stream.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32.HashToUInt32(typed));
        stream.Write(number);
    }
}
