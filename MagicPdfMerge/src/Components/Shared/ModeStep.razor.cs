using MagicPdfMerge.Core;

namespace MagicPdfMerge.Components.Shared;

/// <summary>
/// The mode screen: what to do, with which settings, and in what order.
/// </summary>
public partial class ModeStep
{
    private int dragFrom = -1;
    private int dragOver = -1;

    private JobSettings S => Session.Settings;

    private void Changed() => Session.SettingsChanged();
    private void SetMode(JobMode mode) { S.Mode = mode; Changed(); }

    private void Drop(int index)
    {
        // Only drags started on a row set dragFrom; other drops move nothing.
        if (dragFrom >= 0) Session.Move(dragFrom, index);
        dragFrom = -1; dragOver = -1;
    }

    private string Example(string name)
    {
        // Invalid patterns show no example instead of a broken name.
        if (!OutputNamer.IsValidPattern(S.Split.Pattern)) return "";
        return OutputNamer.Fill(S.Split.Pattern, name, n: 1, count: 12, from: 1, to: 4, label: "Chapter 1") + ".pdf";
    }
}
