/*
 * Trigger action that first runs a bound command and then calls a public parameterless method by
 * name. The method runs on TargetObject or, when that is null, on the nearest UserControl that
 * contains the associated element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace TordaRen.App.Behaviors;

public class InvokeCommandAndMethodAction : TriggerAction<DependencyObject>
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command),
            typeof(ICommand),
            typeof(InvokeCommandAndMethodAction));

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter),
            typeof(object),
            typeof(InvokeCommandAndMethodAction));

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public static readonly DependencyProperty MethodNameProperty =
        DependencyProperty.Register(nameof(MethodName),
            typeof(string),
            typeof(InvokeCommandAndMethodAction));

    public string MethodName
    {
        get => (string)GetValue(MethodNameProperty);
        set => SetValue(MethodNameProperty, value);
    }

    public static readonly DependencyProperty TargetObjectProperty =
        DependencyProperty.Register(nameof(TargetObject),
            typeof(object),
            typeof(InvokeCommandAndMethodAction));

    public object TargetObject
    {
        get => GetValue(TargetObjectProperty);
        set => SetValue(TargetObjectProperty, value);
    }

    protected override void Invoke(object parameter)
    {
        var command = Command;

        // A command that refuses to run also blocks the method call. With no command bound, the
        // method is still invoked.
        if (command != null && !command.CanExecute(CommandParameter))
            return;

        command?.Execute(CommandParameter);
        InvokeMethod(TargetObject ?? FindHostView());
    }

    private void InvokeMethod(object? target)
    {
        if (target is null || string.IsNullOrEmpty(MethodName))
            return;

        // Only public instance methods with no parameters match. If no such method exists, nothing
        // happens.
        var method = target.GetType().GetMethod(MethodName,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
            null,
            Type.EmptyTypes,
            null);

        method?.Invoke(target, null);
    }

    /// <summary>
    /// Walks up the visual tree starting with the associated object itself and returns the first
    /// UserControl. It returns null if the object is not a Visual or no UserControl is found.
    /// </summary>
    private UserControl? FindHostView()
    {
        var current = AssociatedObject as Visual;

        while (current is not null)
        {
            if (current is UserControl userControl)
                return userControl;

            current = VisualTreeHelper.GetParent(current) as Visual;
        }

        return null;
    }
}
