/*
 * Extracts embedded files from a PDF by scanning all objects for file specifications that carry an
 * /EF dictionary. It writes each stream's decoded bytes under a sanitized name that is unique
 * within the call.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;

namespace MagicPdfMerge.Core;

/// <summary>PDF에 달린 파일첨부를 풀어낸다.</summary>
public static class PdfAttachments
{
    /// <summary>내장 파일(/EF)을 가진 파일 명세마다 그 내용을 폴더에 쓰고, 쓴 파일 수를 돌려준다.</summary>
    public static int SaveAll(PdfDocument doc, string folder)
    {
        int n = 0;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var obj in doc.Internals.GetAllObjects())
        {
            if (obj is not PdfDictionary dict)
            {
                continue;
            }
            var fs = dict.Elements.GetDictionary("/EF");
            if (fs == null)
            {
                continue;
            }
            // The stream is taken from /UF first, then /F. Specifications without a readable
            // stream are skipped and not counted.
            var embedded = fs.Elements.GetDictionary("/UF") ?? fs.Elements.GetDictionary("/F");
            byte[]? data = embedded?.Stream?.UnfilteredValue;
            if (data == null)
            {
                continue;
            }

            string name = dict.Elements.GetString("/UF");
            if (string.IsNullOrWhiteSpace(name))
            {
                name = dict.Elements.GetString("/F");
            }
            // Backslashes are turned into slashes so that GetFileName keeps only the last path
            // segment on every platform.
            name = OutputNamer.Sanitize(Path.GetFileName((name ?? "").Replace('\\', '/')), "attachment.bin");

            string unique = name;
            int i = 2;
            // Duplicate names within one call get _2, _3 before the extension, for example a.txt
            // and a_2.txt.
            while (!used.Add(unique))
            {
                unique = $"{Path.GetFileNameWithoutExtension(name)}_{i}{Path.GetExtension(name)}";
                i++;
            }
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, unique), data);
            n++;
        }
        return n;
    }
}
