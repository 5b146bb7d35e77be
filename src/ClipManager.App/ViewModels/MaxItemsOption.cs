using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ClipManager.Core.Services;

namespace ClipManager.App.ViewModels;

/// <summary>
/// Pairs a display label with the history size it selects; Value is the item count.
/// </summary>
public sealed record MaxItemsOption(string Label, int Value);
