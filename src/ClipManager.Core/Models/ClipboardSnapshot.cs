/*
 * Records one clipboard capture: content, image dimensions, sequence number, source details and
 * two boolean flags.
 */
namespace ClipManager.Core.Models;

public sealed record ClipboardSnapshot(
    ClipboardItemType Type,
    long SequenceNumber,
    string? Text,
    byte[]? ImagePng,
    int ImageWidth,
    int ImageHeight,
    SourceInfo Source,
    bool IsOwnWrite,
    bool IsExcludedByOwner);
