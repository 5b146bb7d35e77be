namespace ClipManager.Core.Models;

/// <summary>
/// Only Added and MovedToTop change history; each Skipped value leaves it unchanged.
/// </summary>
public enum CaptureOutcome
{
    Added,
    MovedToTop,
    SkippedPaused,
    SkippedTypeDisabled,
    SkippedIgnoredApp,
    SkippedInternalWrite,
    /// <summary>Source app listed in OwnerFormatFilter.ExcludeOwnerApps: declared formats discarded before enumeration.</summary>
    SkippedExcludedByOwner,
    SkippedTooLarge,
    SkippedEmpty,
    SkippedUnsupported,
}
