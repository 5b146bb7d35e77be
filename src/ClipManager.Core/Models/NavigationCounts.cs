/*
 * Holds four item counts: history, favorites, pinned and trash.
 */
namespace ClipManager.Core.Models;

public sealed record NavigationCounts(int History, int Favorites, int Pinned, int Trash);
