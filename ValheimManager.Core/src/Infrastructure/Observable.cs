using System.ComponentModel;

namespace ValheimManager.Infrastructure;

/// <summary>Base of the objects the desktop binds to.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
