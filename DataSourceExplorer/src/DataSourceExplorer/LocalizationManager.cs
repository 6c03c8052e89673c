/*
 * Keeps one shared object that looks up localized strings from an embedded resource set for a
 * chosen culture. It also exposes layout values that flip for right-to-left languages: flow
 * direction, alignments and margins. XAML binds to the indexer and these properties. SetCulture
 * switches the culture and raises change notifications, so every bound value re-reads. The Loc
 * constants name those notifications.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace DataSourceExplorer;

public sealed class LocalizationManager : INotifyPropertyChanged
{
    public static LocalizationManager Instance => _instance.Value;
    /// <summary>
    /// Lazy's default mode is thread-safe, so only one instance is built even when several threads
    /// touch Instance first.
    /// </summary>
    private static readonly Lazy<LocalizationManager> _instance = new(() => new LocalizationManager());

    /// <summary>
    /// The base name must match the embedded resource's path. Missing keys in a specific culture
    /// fall back through parent cultures to the neutral resources.
    /// </summary>
    private readonly ResourceManager _rm = new("DataSourceExplorer.Localization.Strings", typeof(LocalizationManager).Assembly);

    /// <summary>
    /// Starts with the user's UI culture until SetCulture picks another language.
    /// </summary>
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    private LocalizationManager() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    // Indexer for bindings: {Binding [btn_save], Source={x:Static loc:LocalizationManager.Instance}}
    public string this[string key] => _rm.GetString(key, _culture) ?? key;

    // ---------------------------------------------------------
    // RTL support — expose flow direction for XAML bindings
    // ---------------------------------------------------------
    public bool IsRightToLeft => Culture.TextInfo.IsRightToLeft;
    /// <summary>
    /// Derived from Culture on every read; for an Arabic culture such as ar-SA, IsRightToLeft is
    /// true and this yields RightToLeft.
    /// </summary>
    public System.Windows.FlowDirection UiFlowDirection => IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

    // Start / End horizontal alignment — mirrors Left/Right for RTL layouts.
    // In RTL: Start=Right, End=Left.  In LTR: Start=Left, End=Right.
    public System.Windows.HorizontalAlignment StartHorizontalAlignment => IsRightToLeft
        ? System.Windows.HorizontalAlignment.Right
        : System.Windows.HorizontalAlignment.Left;

    public System.Windows.HorizontalAlignment EndHorizontalAlignment => IsRightToLeft
        ? System.Windows.HorizontalAlignment.Left
        : System.Windows.HorizontalAlignment.Right;

    // Pre-computed start margins for RTL-aware layouts.
    public System.Windows.Thickness StartMargin12 => IsRightToLeft
        ? new System.Windows.Thickness(0, 0, 12, 0)
        : new System.Windows.Thickness(12, 0, 0, 0);

    /// <summary>
    /// Thickness order is left, top, right, bottom, so in RTL the 10-unit gap moves to the right,
    /// where reading starts.
    /// </summary>
    public System.Windows.Thickness StartMargin10 => IsRightToLeft
        ? new System.Windows.Thickness(0, 0, 10, 0)
        : new System.Windows.Thickness(10, 0, 0, 0);

    /// <summary>
    /// The mirror of StartMargin10: 10 on the right in LTR, on the left in RTL.
    /// </summary>
    public System.Windows.Thickness TrailingMargin10 => IsRightToLeft
        ? new System.Windows.Thickness(10, 0, 0, 0)
        : new System.Windows.Thickness(0, 0, 10, 0);

    // Current culture
    public CultureInfo Culture
    {
        get => _culture;
        private set
        {
            // Assigning an equal culture raises nothing.
            if (!Equals(_culture, value))
            {
                _culture = value;
                OnPropertyChanged(nameof(Culture));
                // WPF treats "Item[]" as a change to every indexer binding, so all [key] texts
                // query the resource manager again.
                OnPropertyChanged("Item[]");
                // These layout properties have no backing fields, so each must be announced here
                // or bindings keep the old layout.
                OnPropertyChanged(nameof(IsRightToLeft));
                OnPropertyChanged(nameof(UiFlowDirection));
                OnPropertyChanged(nameof(StartHorizontalAlignment));
                OnPropertyChanged(nameof(EndHorizontalAlignment));
                OnPropertyChanged(nameof(StartMargin12));
                OnPropertyChanged(nameof(StartMargin10));
                OnPropertyChanged(nameof(TrailingMargin10));
            }
        }
    }

    public void SetCulture(string cultureName)
    {
        // An unknown name throws CultureNotFoundException before any state changes.
        var c = CultureInfo.GetCultureInfo(cultureName);
        Culture = c;

        // Runs after the notifications and affects only the calling thread's culture, so
        // formatting there follows the choice too.
        CultureInfo.CurrentUICulture = c;
        CultureInfo.CurrentCulture = c;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The property names LocalizationManager raises when the language changes.</summary>
public static class Loc
{
    public const string CurrentCulture = nameof(LocalizationManager.Culture);
    /// <summary>
    /// Must stay equal to the literal raised in the Culture setter.
    /// </summary>
    public const string Item = "Item[]";
}
