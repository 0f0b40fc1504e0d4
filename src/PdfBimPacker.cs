/*
 * Attaches files to a PDF as embedded files, each listed both in the catalog's EmbeddedFiles name
 * tree and in its AF associated-files array. Pack opens a PDF from disk, passes it to Embed and
 * saves the result under a new path. Embed can also be called directly on a document that is
 * already open.
 */
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BimPdfAddin;

public static class PdfBimPacker
{
    public static void Pack(string srcPdf, IReadOnlyList<string> sidecarFiles, string outPdf)
    {
        // Modify mode is needed so the opened document can be changed and then saved.
        using var doc = PdfReader.Open(srcPdf, PdfDocumentOpenMode.Modify);
        Embed(doc, sidecarFiles);
        doc.Save(outPdf);
    }

    public static void Embed(PdfDocument doc, IReadOnlyList<string> sidecarFiles)
    {
        var namesArray = new PdfArray(doc);
        var afArray    = new PdfArray(doc);

        // A name tree lists its keys in sorted order and readers look them up by binary search,
        // so the pairs are added in ordinal order of the file name, whatever order the caller
        // passes. An empty list still writes empty arrays.
        foreach (var file in sidecarFiles.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
        {
            var fileName = Path.GetFileName(file);
            var bytes    = File.ReadAllBytes(file);

            var stream = new PdfDictionary(doc);
            // Registering the dictionary as an indirect object gives it the Reference that the EF
            // entries below point to, so this must happen before those entries are set.
            doc.Internals.AddObject(stream);
            stream.Elements["/Type"]    = new PdfName("/EmbeddedFile");
            // #2F is the escape for a slash inside a PDF name, so the subtype reads
            // application/json.
            stream.Elements["/Subtype"] = new PdfName("/application#2Fjson");
            stream.CreateStream(bytes);
            var paramsDict = new PdfDictionary(doc);
            // Size holds the raw byte count read from disk, for example 2048 for a 2 KB file.
            paramsDict.Elements["/Size"] = new PdfInteger(bytes.Length);
            stream.Elements["/Params"] = paramsDict;

            var filespec = new PdfDictionary(doc);
            doc.Internals.AddObject(filespec);
            filespec.Elements["/Type"] = new PdfName("/Filespec");
            filespec.Elements["/F"]    = new PdfString(fileName);
            filespec.Elements["/UF"]   = new PdfString(fileName);
            filespec.Elements["/AFRelationship"] = new PdfName("/Data");
            var efDict = new PdfDictionary(doc);
            efDict.Elements["/F"]  = stream.Reference;
            efDict.Elements["/UF"] = stream.Reference;
            filespec.Elements["/EF"] = efDict;

            // The Names array holds flat key/value pairs, so each file adds two elements: its name
            // string, then the reference to its filespec.
            namesArray.Elements.Add(new PdfString(fileName));
            namesArray.Elements.Add(filespec.Reference);
            afArray.Elements.Add(filespec.Reference);
        }

        var catalog = doc.Internals.Catalog;
        var namesDict = catalog.Elements.GetDictionary("/Names");
        if (namesDict is null)
        {
            namesDict = new PdfDictionary(doc);
            catalog.Elements["/Names"] = namesDict;
        }
        var embeddedFilesDict = new PdfDictionary(doc);
        embeddedFilesDict.Elements["/Names"] = namesArray;
        // Any EmbeddedFiles tree or AF array already in the catalog is replaced rather than
        // merged, while other entries of an existing Names dictionary are kept.
        namesDict.Elements["/EmbeddedFiles"] = embeddedFilesDict;
        catalog.Elements["/AF"] = afArray;
    }
}
