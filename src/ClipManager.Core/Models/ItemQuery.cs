/*
 * Mutable filter, search and paging options for listing items, with defaults set in the property
 * initializers.
 */
namespace ClipManager.Core.Models;

public sealed class ItemQuery
{
    public ItemScope Scope { get; set; }

    public long? CategoryId { get; set; }

    public ClipboardItemType? Type { get; set; }

    public DateTimeOffset? Since { get; set; }

    public string? Search { get; set; }

    public int Skip { get; set; }

    /// <summary>
    /// Page size defaults to 500 when a caller does not set it.
    /// </summary>
    public int Take { get; set; } = 500;

    public bool PinnedFirst { get; set; } = true;
}
