/*
 * Pairs a fixed category id and name with a replaceable pick command whose reassignment raises
 * change notification for bound views.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ClipManager.App.ViewModels;

public sealed class CategoryChoice(long id, string name) : ObservableObject
{
    public long Id { get; } = id;
    public string Name { get; } = name;

    private ICommand? _pickCommand;

    public ICommand? PickCommand { get => _pickCommand; set => SetProperty(ref _pickCommand, value); }
}
