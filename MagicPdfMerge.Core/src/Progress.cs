/*
 * Saved and NotSaved split Entries by whether Status equals L.EntryOk(), so the two always add up
 * to Entries.Count.
 */
namespace MagicPdfMerge.Core;

public sealed record JobProgress(
    int FileIndex,
    int FileCount,
    string FileName,
    int FilesDone);

public sealed record JobRunResult(
    JobMode Mode,
    IReadOnlyList<JobLogEntry> Entries,
    string? LogPath,
    bool Cancelled)
{
    public int Saved => Entries.Count(e => e.Status == L.EntryOk());
    public int NotSaved => Entries.Count(e => e.Status != L.EntryOk());
}
