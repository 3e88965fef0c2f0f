/*
 * Carries a changed setting's name together with its previous and new values. It extends the
 * standard property-change arguments so handlers can compare the two.
 */
using System.ComponentModel;

namespace TordaRen.Core.Entities.AppSettings;

public class SettingsChangedEventArgs : PropertyChangedEventArgs
{
    public SettingsChangedEventArgs(string propertyName, object oldValue, object newValue) : base(propertyName) 
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    public object OldValue { get; }
    public object NewValue { get; }
}
