using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace DataSourceExplorer.Services;

/// <summary>
/// Log lines kept for the log window. Lines from any thread wait in a queue until the UI thread
/// calls <see cref="FlushPending"/>, which moves them into <see cref="Entries"/>.
/// </summary>
public sealed class InMemoryLogStore
{
    private const int MaxEntries = 5000;
    private readonly ConcurrentQueue<string> _pending = new();

    public static InMemoryLogStore Instance { get; } = new();

    public ObservableCollection<string> Entries { get; } = new();

    public void Add(string line)
    {
        _pending.Enqueue(line);
        // Without a reader the queue keeps only the newest lines.
        while (_pending.Count > MaxEntries && _pending.TryDequeue(out _))
        {
        }
    }

    /// <returns>Whether new lines were moved, also when the list is full and its count stays the same.</returns>
    public bool FlushPending()
    {
        var moved = false;
        while (_pending.TryDequeue(out var line))
        {
            Entries.Add(line);
            if (Entries.Count > MaxEntries) Entries.RemoveAt(0);
            moved = true;
        }
        return moved;
    }
}
