using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

#nullable enable

namespace TordeLin;

/// <summary>
/// Base of the hub's bindable objects. The setters raise PropertyChanged only when the value really
/// changes, and then also for the named dependent properties.
/// </summary>
public abstract class ViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // This uses the type's own Equals, so assigning an equal but distinct instance raises
        // nothing and keeps the old instance in the field.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        this.OnPropertyChanged(propertyName);
        return true;
    }
    protected bool SetValueWithDependent<T>(ref T field, T value, string dependentPropertyName, [CallerMemberName] string? propertyName = null)
    {
        // Dependents are raised only when the property itself changed, and always after it.
        if (!this.SetValue(ref field, value, propertyName))
            return false;

        this.OnPropertyChanged(dependentPropertyName);
        return true;
    }
    protected bool SetValueWithDependents<T>(ref T field, T value, string dependentPropertyName1, string dependentPropertyName2, [CallerMemberName] string? propertyName = null)
    {
        if (!this.SetValueWithDependent(ref field, value, dependentPropertyName1, propertyName))
            return false;

        this.OnPropertyChanged(dependentPropertyName2);
        return true;
    }
}
