/*
 * Writes one job's result log as either a CSV or an XLSX file in the given folder, naming it from
 * the title and a timestamp. Both formats take the same header row and the same per-entry cell
 * strings from Cells, so columns line up between them. CSV cells also pass through Csv for
 * escaping.
 */
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace MagicPdfMerge.Core;

/// <summary>로그 한 행.</summary>
public sealed record JobLogEntry(
    string SourceFile, string OutputFile, int Pages, string PageRange,
    long SizeBytes, string Status, string Verified, string? Note);

/// <summary>
/// 작업 결과 로그 — CSV(UTF-8 BOM, 엑셀 한글 정상) 또는 XLSX(ClosedXML).
/// <para>
/// 파일명은 <c>{title}_log_yyyyMMdd_HHmmss.csv</c>.
/// </para>
/// </summary>
public static class JobLogWriter
{
    public static string Write(string folder, IReadOnlyList<JobLogEntry> entries, LogFormat format,
        DateTime now, string title)
    {
        // Invariant culture keeps the stamp in ASCII digits whatever the machine culture, and two
        // calls in the same second with the same title produce the same path.
        string stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string path = Path.Combine(folder, title + "_log_" + stamp + (format == LogFormat.Csv ? ".csv" : ".xlsx"));

        // Any format other than Csv is written as XLSX.
        if (format == LogFormat.Csv)
        {
            WriteCsv(path, entries);
        }
        else
        {
            WriteXlsx(path, entries, now, title);
        }
        return path;
    }

    private static readonly string[] Header = { "원본파일명", "산출파일명", "페이지수", "페이지범위", "크기(KB)", "상태", "검증", "비고" };

    /// <summary>
    /// Size is rounded up to whole KB: 0 bytes gives 0, 1 to 1024 bytes give 1, and 1025 gives 2. A
    /// null Note becomes an empty cell.
    /// </summary>
    private static string[] Cells(JobLogEntry e) => new[]
    {
        e.SourceFile, e.OutputFile, e.Pages.ToString(CultureInfo.InvariantCulture), e.PageRange,
        Math.Ceiling(e.SizeBytes / 1024.0).ToString(CultureInfo.InvariantCulture), e.Status, e.Verified, e.Note ?? "",
    };

    public static void WriteCsv(string path, IReadOnlyList<JobLogEntry> entries)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(",", Header.Select(Csv)));
        foreach (var e in entries)
        {
            sb.AppendLine(string.Join(",", Cells(e).Select(Csv)));
        }
        // 한글 파일명(원본파일명)이 섞이므로 반드시 BOM 포함.
        File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>CSV 한 칸 — 구분자·따옴표·줄바꿈 이스케이프, 수식 삽입 방지.</summary>
    internal static string Csv(string c)
    {
        if (c == null)
        {
            c = "";
        }
        // 첫 글자가 =,+,-,@ 면 엑셀/ODS에서 수식으로 실행될 수 있다(주입 방지).
        if (c.Length > 0 && "=+-@".Contains(c[0]))
        {
            // For example -5 becomes '-5, so text that looks like a formula or a negative number
            // stays literal.
            c = "'" + c;
        }
        // Only cells containing a comma, quote or line break are quoted, with inner quotes
        // doubled, so a"b,c becomes "a""b,c".
        return c.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? c
            : "\"" + c.Replace("\"", "\"\"") + "\"";
    }

    private static void WriteXlsx(string path, IReadOnlyList<JobLogEntry> entries, DateTime now, string title)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("작업로그");
        for (int c = 0; c < Header.Length; c++)
        {
            ws.Cell(1, c + 1).Value = Header[c];
        }
        var head = ws.Range(1, 1, 1, Header.Length);
        head.Style.Font.Bold = true;
        head.Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
        for (int i = 0; i < entries.Count; i++)
        {
            var cells = Cells(entries[i]);
            for (int c = 0; c < cells.Length; c++)
            {
                // Data rows start at row 2, below the header, and the column index is 1-based.
                ws.Cell(i + 2, c + 1).SetValue(cells[c]);
            }
        }
        ws.SheetView.FreezeRows(1);
        // Widths are measured from row 1 up to row 500 at most, so a large log is not scanned in
        // full.
        ws.Columns().AdjustToContents(1, Math.Min(entries.Count + 1, 500));
        wb.Properties.Title = title;
        wb.Properties.Author = "MagicPdfMerge";
        wb.Properties.Created = now;
        wb.SaveAs(path);
    }
}
