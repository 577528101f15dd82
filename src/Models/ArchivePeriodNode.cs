/*
 * A tree node for grouping the archive by period, with a title, an optional year and month, child
 * nodes, and a count that notifies bound views when it changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MediaDuplicateFinder.Models;

public sealed class ArchivePeriodNode : INotifyPropertyChanged
{
    private int _count;

    public string Title { get; init; } = string.Empty;

    public int? Year { get; init; }

    public int? Month { get; init; }

    public ObservableCollection<ArchivePeriodNode> Children { get; } = new();

    public int Count
    {
        get => _count;
        set
        {
            // Setting the same count again returns early and raises no change event.
            if (_count == value)
                return;

            _count = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
