/*
 * Collects the counts used to compare a source PDF with its output: pages, bookmarks, form fields,
 * embedded attachments and signatures. Read scans all objects once for attachments and signatures,
 * then walks the catalog's outline tree and AcroForm field tree. DifferencesFrom turns mismatched
 * counts into short labelled strings.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;

namespace MagicPdfMerge.Core;

/// <summary>
/// 원본 ↔ 산출본 문서 속성 대조값 —
/// 쪽수 · 북마크 수 · 양식 필드 수 · 첨부 수 · 서명 수.
/// </summary>
public sealed record PdfFacts(int Pages, int Bookmarks, int FormFields, int Attachments, int Signatures)
{
    public static readonly PdfFacts Empty = new(0, 0, 0, 0, 0);

    public static PdfFacts Read(PdfDocument doc)
    {
        int attachments = 0;
        int signatures = 0;
        foreach (var obj in doc.Internals.GetAllObjects())
        {
            if (obj is PdfDictionary dict)
            {
                if (dict.Elements.ContainsKey("/EF"))
                {
                    // 내장 파일(/EF)을 담은 파일 명세 하나가 첨부 하나.
                    if (dict.Elements.ContainsKey("/F") || dict.Elements.ContainsKey("/UF"))
                    {
                        attachments++;
                    }
                }
                // Any dictionary that has both /Type and /ByteRange counts as one signature.
                if (dict.Elements.ContainsKey("/Type") && dict.Elements.ContainsKey("/ByteRange"))
                {
                    signatures++;
                }
            }
        }

        var catalog = doc.Internals.Catalog;
        var outlines = catalog.Elements.GetDictionary("/Outlines");
        var fields = catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");

        return new PdfFacts(doc.PageCount, CountOutline(outlines), CountFields(fields), attachments, signatures);
    }

    /// <summary>
    /// Iterative walk: each node is counted, its /First child is pushed for later, and its /Next
    /// sibling is followed at once. A root with First A, where A has Next B and First C, gives 3.
    /// The seen set stops cycles, and the loop stops near a million nodes.
    /// </summary>
    private static int CountOutline(PdfDictionary? root)
    {
        int n = 0;
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfDictionary?>();
        stack.Push(root?.Elements.GetDictionary("/First"));
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            while (node != null && seen.Add(node) && seen.Count < 1_000_000)
            {
                n++;
                stack.Push(node.Elements.GetDictionary("/First"));
                node = node.Elements.GetDictionary("/Next");
            }
        }
        return n;
    }

    /// <summary>
    /// Walks /Fields and every /Kids array with an explicit stack, resolving references before
    /// testing them. Only dictionaries with a /T name are counted, so unnamed kids add nothing, but
    /// their own kids are still visited.
    /// </summary>
    private static int CountFields(PdfArray? fields)
    {
        int n = 0;
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfArray?>();
        stack.Push(fields);
        while (stack.Count > 0)
        {
            var arr = stack.Pop();
            if (arr == null)
            {
                continue;
            }
            for (int i = 0; i < arr.Elements.Count; i++)
            {
                PdfItem? item = arr.Elements[i];
                if (item is PdfReference r)
                {
                    item = r.Value;
                }
                // Each dictionary is visited once even if several arrays reference it. Past a
                // million nodes, the remaining items are skipped.
                if (item is not PdfDictionary d || !seen.Add(d) || seen.Count > 1_000_000)
                {
                    continue;
                }
                if (d.Elements.ContainsKey("/T"))
                {
                    n++;
                }
                stack.Push(d.Elements.GetArray("/Kids"));
            }
        }
        return n;
    }

    /// <summary>산출본이 원본과 다른 항목.</summary>
    public IReadOnlyList<string> DifferencesFrom(PdfFacts original)
    {
        // Messages read old→new, so a 10-page source with a 9-page output gives 쪽수 10→9. The list
        // is empty when pages, bookmarks, fields and attachments all match.
        var diffs = new List<string>();
        if (Pages != original.Pages)
        {
            diffs.Add($"쪽수 {original.Pages}→{Pages}");
        }
        if (Bookmarks != original.Bookmarks)
        {
            diffs.Add($"북마크 {original.Bookmarks}→{Bookmarks}");
        }
        if (FormFields != original.FormFields)
        {
            diffs.Add($"양식필드 {original.FormFields}→{FormFields}");
        }
        if (Attachments != original.Attachments)
        {
            diffs.Add($"첨부 {original.Attachments}→{Attachments}");
        }
        return diffs;
    }
}
