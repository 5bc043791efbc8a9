/*
 * Base for view models: OnPropertyChanged raises PropertyChanged with the calling property's name,
 * and Set stores a value and raises the event only when it differs from the current one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TouchPOS.ViewModels;

public class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
