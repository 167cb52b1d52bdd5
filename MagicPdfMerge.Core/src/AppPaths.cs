namespace MagicPdfMerge.Core;

using System;
using System.IO;

/// <summary>
/// Where the app keeps its own files, under LocalAppData.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The Create option makes the LocalAppData base exist; the two sub-folders joined below it are
    /// not created here.
    /// </summary>
    private static readonly string dataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        a.z.컾(),
        a.z.컼());

    public static string DataFolder => dataFolder;

    public static string LogFolder => Path.Combine(DataFolder, a.z.캢());
}
