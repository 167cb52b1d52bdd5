/*
 * Names three license states: demo, activated, or updates expired.
 */
namespace MagicPdfMerge.Core;

public enum LicenseState { Demo, Activated, UpdatesExpired }
