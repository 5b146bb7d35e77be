using ClipManager.Core.Abstractions;
using ClipManager.Core.Models;

using CommunityToolkit.Mvvm.Input;

namespace ClipManager.App.ViewModels;

/// <summary>Escopo do popup rápido: recentes (default), apenas fixados, só favoritos.</summary>
public enum QuickPopupScope
{
    /// <summary>
    /// Recent is the first member, so it is the default value.
    /// </summary>
    Recent,
    Pinned,
    Favorites,
}
