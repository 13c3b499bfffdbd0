using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Win32;

namespace DorvaVia.Client.Services;

public enum AppTheme
{
    /// <summary>Light or dark as Windows is set for apps, following it when it changes.</summary>
    System,
    Light,
    Dark
}

/// <summary>
/// Swaps the light and dark brush dictionaries in the application's resources. App.xaml merges one of the
/// two; their file names differ only in "Light" and "Dark", so either leads to the other.
/// </summary>
public static class ThemeManager
{
    private static AppTheme _theme = AppTheme.System;
    private static bool _following;
    private static readonly Dictionary<bool, ResourceDictionary> Loaded = new();

    /// <summary>Whether the dark brushes are in use.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Raised on the UI thread when the dark brushes come in or go.</summary>
    public static event Action? Changed;

    public static void Apply(AppTheme theme)
    {
        _theme = theme;
        if (theme == AppTheme.System) FollowSystem();
        Show(theme == AppTheme.Dark || theme == AppTheme.System && SystemIsDark());
    }

    private static void Show(bool dark)
    {
        if (Application.Current?.Resources.MergedDictionaries is { } merged)
        {
            var index = merged.ToList().FindIndex(d => IsTheme(d.Source));
            if (index >= 0 && IsDarkSource(merged[index].Source) != dark)
            {
                Loaded[!dark] = merged[index];
                try
                {
                    if (!Loaded.TryGetValue(dark, out var other))
                    {
                        // A relative source is read from where the XAML that merged it lives.
                        var source = Swap(merged[index].Source, dark);
                        if (!source.IsAbsoluteUri && ((IUriContext)merged[index]).BaseUri is { IsAbsoluteUri: true } from)
                            source = new Uri(from, source);
                        Loaded[dark] = other = new ResourceDictionary { Source = source };
                    }
                    merged[index] = other;
                }
                catch (Exception e) when (e is IOException or UriFormatException or XamlParseException)
                {
                    return;
                }
            }
        }

        if (IsDark == dark) return;
        IsDark = dark;
        Changed?.Invoke();
    }

    private static bool IsTheme(Uri? source)
    {
        var name = source is null ? "" : Path.GetFileNameWithoutExtension(source.OriginalString);
        return name.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsDarkSource(Uri source)
        => Path.GetFileNameWithoutExtension(source.OriginalString).IndexOf("Dark", StringComparison.OrdinalIgnoreCase) >= 0;

    // The same path with the other word in the file name.
    private static Uri Swap(Uri source, bool dark)
    {
        var text = source.OriginalString;
        var cut = text.LastIndexOfAny(['/', '\\']) + 1;
        var (from, to) = dark ? ("Light", "Dark") : ("Dark", "Light");
        var at = text.IndexOf(from, cut, StringComparison.OrdinalIgnoreCase);
        return new Uri(text.Substring(0, at) + to + text.Substring(at + from.Length), UriKind.RelativeOrAbsolute);
    }

    /// <summary>Whether Windows is set to dark for apps; light when that cannot be read.</summary>
    private static bool SystemIsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void FollowSystem()
    {
        if (_following) return;
        _following = true;
        try
        {
            SystemEvents.UserPreferenceChanged += (_, _) => Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                if (_theme == AppTheme.System) Show(SystemIsDark());
            });
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            // No system events in this process: the theme is read again at the next start.
        }
    }
}
