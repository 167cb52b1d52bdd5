namespace MagicPdfMerge.Core;

using System;
using System.Collections.Generic;
using MagicPdfMerge.Licensing;

/// <summary>How this product talks to the license server.</summary>
public static class LicenseSetup
{
    /// <summary>
    /// A fresh config on each read.
    /// </summary>
    public static LicenseConfig Config => new()
    {
        ServerUrl = new Uri(a.z.캲()),
        PublicKeys = PublicKeys,
    };

    /// <summary>
    /// Every config that Config builds shares this one dictionary; only the LicenseConfig object is
    /// new on each read.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PublicKeys = new Dictionary<string, string>
    {
        [a.z.켄()] = a.z.컅(),
    };
}
