/*
 * Gives the same active-state tracking as the plain lifecycle base on top of ObservableValidator.
 * Validation stays silent until ValidateAll is first called, and goes silent again after
 * ResetValidation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaRen.App.ViewModels.Base;

public abstract class ValidatableLifecycleViewModelBase : ObservableValidator, ILifecycle
{
    // Don't start validation immediately; wait until a validation attempt to avoid immediate error messages.
    private bool _isValidationLive;

    public bool IsActive { get; private set; }

    protected virtual void OnActivated()
    {
    }

    protected virtual void OnDeactivated()
    {
    }

    public void Activate()
    {
        IsActive = true;
        OnActivated();
    }

    public void Deactivate()
    {
        IsActive = false;
        OnDeactivated();
    }

    protected void ValidateAll()
    {
        _isValidationLive = true;
        ValidateAllProperties();
    }

    /// <summary>
    /// Call this from property setters. Before ValidateAll, or after ResetValidation, it does
    /// nothing, so editing a field shows no error until the next full validation.
    /// </summary>
    protected void RevalidateProperty(object? value, string propertyName)
    {
        if (_isValidationLive)
            ValidateProperty(value, propertyName);
    }

    protected void ResetValidation()
    {
        _isValidationLive = false;
        ClearErrors();
    }
}
