/*
 * Names three outcomes of opening a file: ok, needs password, unreadable.
 */
namespace MagicPdfMerge.Core;

public enum OpenOutcome { Ok, NeedsPassword, Unreadable }
