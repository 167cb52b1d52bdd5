/*
 * Defines enumerations for file status, split or merge jobs, split methods and log formats.
 */
namespace MagicPdfMerge.Core;

public enum FileStatus { Ready, NeedsPassword, Unsupported, Unreadable, Running, Done, Failed }

public enum JobMode { Split, Merge }

public enum SplitMode { EachPage, EveryN, EqualParts, Ranges, ExtractPages, Odd, Even, BySize, ByBookmark, ByText }

public enum LogFormat { None, Excel, Csv }
