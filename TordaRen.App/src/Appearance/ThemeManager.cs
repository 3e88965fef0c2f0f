/*
 * Applies the application theme and broadcasts a ThemeChangedMessage each time it does.
 * OnAfterInit first applies the stored preference, then subscribes to Windows user-preference
 * changes. Those system changes re-apply the theme only while no explicit preference is stored.
 * SetPreferredTheme reduces Light, Dark or null to one lightness flag, applies it and announces
 * the result.
 */
using System.ComponentModel;
using System.Windows;

using TordaRen.Common.Enums;
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Lifecycle.Events;
using TordaRen.UI.Shared.Helpers;

using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Win32;

namespace TordaRen.App.Appearance;

public sealed class ThemeManager(IAppSettings settings, IMessenger messenger) : IThemeManager, IAfterInit
{
    int IAppEvent.Weight => 4;

    public Task OnAfterInit()
    {
        SetPreferredTheme(settings.PreferredApplicationTheme);

        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            // An explicit Light or Dark setting overrides system changes, so the handler returns
            // early whenever one is stored.
            if (settings.PreferredApplicationTheme.HasValue)
            {
                return;
            }

            // The parameterless ApplyThemeLightness overload chooses the lightness itself, and its
            // boolean result picks Light or Dark for the message.
            var isLightTheme = ThemeHelper.ApplyThemeLightness();
            messenger.SendOnBackgroundThread
            (
                new ThemeChangedMessage(isLightTheme
                    ? ApplicationTheme.Light
                    : ApplicationTheme.Dark)
            );
        };

        return Task.CompletedTask;
    }

    public void SetPreferredTheme(ApplicationTheme? preferredTheme)
    {
        // A null preference follows Windows: if AppsPreferLightTheme returns true, the theme
        // becomes light and the message carries Light. Any value outside the two named members
        // throws InvalidEnumArgumentException.
        var isLightTheme = preferredTheme switch
        {
            ApplicationTheme.Light => true,
            ApplicationTheme.Dark => false,
            null => ThemeHelper.AppsPreferLightTheme(),
            _ => throw new InvalidEnumArgumentException
                (nameof(preferredTheme), (int)preferredTheme.GetValueOrDefault(), typeof(ApplicationTheme)),
        };
        ThemeHelper.ApplyThemeLightness(isLightTheme);

        // This uses plain Send on the calling thread, unlike the background-thread send used for
        // system changes.
        messenger.Send
        (
            new ThemeChangedMessage(isLightTheme
                ? ApplicationTheme.Light
                : ApplicationTheme.Dark)
        );
    }
}
