/*
 * Represents one category in the Home navigation and passes rename, delete and selection to the
 * owning MainViewModel. Selection is held by the owner, so IsSelected is read from it each time.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ClipManager.App.ViewModels;

/// <summary>Item de categoria na navegação da Home.</summary>
public sealed partial class CategoryNavItemViewModel : ObservableObject
{
    private readonly MainViewModel _owner;

    public CategoryNavItemViewModel(MainViewModel owner, long id, string name, int count)
    {
        _owner = owner;
        Id = id;
        _name = name;
        _count = count;
        RenameCommand = new AsyncRelayCommand(() => _owner.RenameCategoryAsync(this));
        DeleteCommand = new AsyncRelayCommand(() => _owner.DeleteCategoryAsync(this));
    }

    public long Id { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private int _count;

    public bool IsSelected
    {
        get => _owner.IsCategorySelected(Id);
        // Writing false is ignored here. The getter turns false once the owner selects something
        // else, and bindings only see that after RaiseSelectionChanged is called.
        set { if (value) _owner.SelectCategory(Id); }
    }

    public void RaiseSelectionChanged() => OnPropertyChanged(nameof(IsSelected));

    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
}
