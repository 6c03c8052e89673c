/*
 * Base class for view models. Set stores a new value and raises PropertyChanged with the calling
 * property's name, then returns whether anything changed so callers can raise dependent
 * properties. SetProperty is an alias for Set.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace DataSourceExplorer;

/// <summary>DataContract so that a persisted view model (an output target's field mapping) may derive from it.</summary>
[System.Runtime.Serialization.DataContract]
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Static object.Equals handles null fields, and equal values raise nothing.
        if (Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        return Set(ref field, value, name);
    }
}
