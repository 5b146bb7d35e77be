/*
 * Mutable category record. CategoryService fills it and sets Id from the repository insert.
 */
namespace ClipManager.Core.Models;

public sealed class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public int SortOrder { get; set; }
}
