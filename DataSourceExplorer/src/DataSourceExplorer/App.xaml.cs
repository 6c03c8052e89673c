/*
 * Supplies the WPF application's startup and shutdown flow plus the value converters its XAML
 * bindings use. On startup it sets up logging, global exception handlers and the UI culture, then
 * checks the stored license. When the license is invalid, or a command-line argument requests it,
 * startup runs an activation dialog before the main window may open. After the main window is
 * shown, the license gate, the pending error-report offer and an update check start without being
 * awaited. The converters turn booleans, culture names, data-source types and node metadata into
 * visibility, flag images, icon glyphs and badge brushes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AppUpdates;
using DataSourceExplorer.Licensing;
using DataSourceExplorer.Services;
using DataSourceExplorer.Views;
using Localization;

namespace DataSourceExplorer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Explicit shutdown keeps the activation dialog, which may be the only window open, from
        // ending the application when it closes; the mode is switched again once the main window
        // exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        AppLog.Initialize(Version.AppVersion);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        LocalizationManager.Instance.SetCulture(UiLanguage.GetUiLanguage());
        base.OnStartup(e);
        InMemoryLogStore.Instance.FlushPending();
        // Either argument, compared case-insensitively, forces the activation dialog even when a
        // valid license is already stored.
        bool regActivate = Array.Exists(e.Args, static a =>
            string.Equals(a, ActivationLauncher.RegisterActivationArgument, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, ActivationLauncher.ActivateArgument, StringComparison.OrdinalIgnoreCase));
        LicenseVerificationResult licenseBootstrap = ActivationService.Instance.GetStoredLicenseStatus();
        // The startup validity is captured before the dialog runs, because the dialog may change
        // what is stored.
        bool hadStartupLicense = licenseBootstrap.IsValid;

        if (!licenseBootstrap.IsValid || regActivate)
        {
            ActivationWindow activationWindow = new(licenseBootstrap);
            bool? dialogResult = activationWindow.ShowDialog();
            // The stored status is read again because the dialog may have activated, replaced or
            // removed the license.
            LicenseVerificationResult afterDialog = ActivationService.Instance.GetStoredLicenseStatus();
            if (dialogResult != true)
            {
                // A declined dialog is tolerated only on an argument-requested run that began and
                // still ends with a valid license; for example, cancelling a forced activation
                // while a valid license is stored continues startup with the re-read status. Every
                // other declined dialog ends the application.
                if (regActivate && hadStartupLicense && afterDialog.IsValid)
                {
                    licenseBootstrap = afterDialog;
                }
                else
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                licenseBootstrap = afterDialog;
                // An accepted dialog can still leave an invalid license, so its error message is
                // shown before shutting down.
                if (!licenseBootstrap.IsValid)
                {
                    MessageBox.Show(
                        licenseBootstrap.ErrorMessage,
                        LocalizationManager.Instance["License.ActivationUnknown.Title"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Shutdown();
                    return;
                }
            }
        }

        ContainerRuntimeBootstrapService.TryFinalizeInstalledRuntime();
        MainWindow main = new();
        MainWindow = main;
        // From here, closing the main window ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        main.Activate();
        // These three tasks run without being awaited, so the main window is usable while they
        // proceed.
        _ = LicenseGate.Instance.StartAsync(main, licenseBootstrap);
        _ = SupportErrorReporter.Instance.OfferPendingReportsAsync(main, CancellationToken.None);
        _ = CheckForUpdatesOnStartupAsync(main);
        AppLog.Info(
            nameof(App),
            "Application başlatıldı",
            licenseBootstrap.Payload is { } p0
                ? LicenseTokenUtility.FormatLicenseSummary(p0)
                : "—");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A failure while stopping the license gate is only logged, so base.OnExit still runs.
        try { LicenseGate.Instance.Stop(); } catch (Exception ex) { AppLog.Warn(nameof(App), "DevTools lisans koruması kapatılamadı.", ex.Message); }
        base.OnExit(e);
    }

    private async Task CheckForUpdatesOnStartupAsync(Window owner)
    {
        try
        {
            ReleaseEntry? info = await UpdateChecker.CheckForUpdatesAsync(CancellationToken.None);
            // No update is offered when none was found or the dispatcher is already shutting down.
            if (info == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // If the owner window was closed while the check ran, nothing is shown.
                if (!owner.IsVisible)
                {
                    return;
                }

                // The prompt text takes the available version as placeholder {0} and the running
                // version as {1}.
                string message = string.Format(
                    LocalizationManager.Instance["Update.AutoCheck.Prompt"],
                    info.Version,
                    Updater.CurrentVersion);

                MessageBoxResult result = MessageBox.Show(
                    owner,
                    message,
                    LocalizationManager.Instance["Update.AutoCheck.Title"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // The settings dialog is opened modally with the found version preselected and a
                // version check run on load.
                SettingsWindow settings = new(checkForVersionsOnLoad: true, preferredVersion: info.Version)
                {
                    Owner = owner
                };
                settings.ShowDialog();
            });
        }
        catch (Exception ex)
        {
            // Any failure of the check or of the prompt is only logged, because no caller observes
            // this task.
            AppLog.Warn(nameof(App), "Otomatik güncelleme kontrolü başarısız.", ex.Message);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error(nameof(App), e.Exception, "UI iş parçacığı hatası");
        // Marking the exception handled keeps the application running after a UI-thread error; the
        // report offer is then shown without blocking this handler.
        e.Handled = true;
        _ = SupportErrorReporter.Instance.ShowErrorAndOfferAsync(e.Exception, "Uygulama hatası", MainWindow);
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // No UI is shown here because the runtime may be terminating; the exception is logged and
        // kept as a pending report instead.
        if (e.ExceptionObject is Exception ex)
        {
            AppLog.Error(nameof(App), ex, "CLR domain hatası. IsTerminating={0}", e.IsTerminating);
            SupportErrorReporter.Instance.SavePendingException(ex, "CLR unhandled", e.IsTerminating);
            return;
        }

        // Objects thrown that are not Exception instances are only logged.
        AppLog.Warn(nameof(App), "CLR domain hatası (bilinmeyen). IsTerminating={0}", e.IsTerminating);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLog.Error(nameof(App), e.Exception, "Gözlemlenmeyen görev hatası");
        // Marking the exception observed stops the runtime from treating it as unhandled.
        e.SetObserved();

        // This event is not raised on the UI thread, so showing the report is queued to the
        // application dispatcher. Without a dispatcher, the exception is kept as a pending report.
        Dispatcher? dispatcher = Dispatcher;
        if (dispatcher != null)
        {
            _ = dispatcher.BeginInvoke(() =>
                SupportErrorReporter.Instance.ShowErrorAndOfferAsync(e.Exception, "Arka plan görevi hatası", MainWindow));
            return;
        }

        SupportErrorReporter.Instance.SavePendingException(e.Exception, "Arka plan görevi hatası", false);
    }
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Anything other than a true bool, including null, counts as false.
        bool flag = value is bool b && b;

        // The parameter "Invert", in any letter case, swaps the result; for example, true with
        // "Invert" gives Collapsed.
        if (parameter is string p && p.Equals("Invert", StringComparison.OrdinalIgnoreCase))
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only Visible maps back to true, so Hidden and Collapsed both give false before
        // inversion.
        bool result = value is Visibility v && v == Visibility.Visible;

        if (parameter is string p && p.Equals("Invert", StringComparison.OrdinalIgnoreCase))
        {
            result = !result;
        }

        return result;
    }
}

public sealed class CultureToFlagImageConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null value falls back to "uk", as does any culture name below whose prefix is not
        // matched.
        string? cultureName = value?.ToString() ?? "uk";
        string normalized = cultureName.ToLowerInvariant();

        // Matching is by prefix on the lowercased name, so "de-DE" selects "de" and "en-US"
        // selects "uk".
        string flagKey = normalized.StartsWith("tr")
            ? "tr"
            : normalized.StartsWith("az")
                ? "az"
                : normalized.StartsWith("es")
                    ? "es"
                    : normalized.StartsWith("de")
                        ? "de"
                        : normalized.StartsWith("fr")
                            ? "fr"
                            : "uk";

        try
        {
            Uri imageUri = new($"pack://application:,,,/Assets/Flags/{flagKey}.png", UriKind.Absolute);
            BitmapImage image = new();
            image.BeginInit();
            image.UriSource = imageUri;
            // OnLoad reads the image during EndInit, so a missing resource throws inside this try
            // block.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
        catch
        {
            // DoNothing leaves the bound target's current value unchanged.
            return Binding.DoNothing;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public sealed class IconGlyphConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A value that is not a DataSourceType, such as null, gets the generic data-source glyph.
        if (value is not DataSourceType type)
        {
            return IconGlyphs.Datasource;
        }

        // Many types share a glyph. DataSourceType.Unknown and any type not listed fall through to
        // the generic glyph.
        return type switch
        {
            DataSourceType.Mssql or DataSourceType.AzureSql or DataSourceType.AwsRds => IconGlyphs.Database,
            DataSourceType.Oracle => IconGlyphs.Oracle,
            DataSourceType.Postgresql or DataSourceType.AwsAurora or DataSourceType.GcpCloudSql or DataSourceType.GcpAlloydb or DataSourceType.CockroachDb or DataSourceType.Timescaledb or DataSourceType.Mysql or DataSourceType.MariaDb or DataSourceType.Percona or DataSourceType.Tidb or DataSourceType.Planetscale or DataSourceType.Vitess or DataSourceType.Firebird or DataSourceType.Cubrid or DataSourceType.Informix => IconGlyphs.Database,
            DataSourceType.OracleCloud or DataSourceType.AwsOracle or DataSourceType.OracleAutonomous or DataSourceType.Exadata or DataSourceType.Hana or DataSourceType.Db2 or DataSourceType.Teradata => IconGlyphs.Oracle,
            DataSourceType.ClickHouse or DataSourceType.Doris or DataSourceType.StarRocks or DataSourceType.Materialize or DataSourceType.Memsql or DataSourceType.Trino => IconGlyphs.Database,
            DataSourceType.Sqlite => IconGlyphs.Sqlite,
            DataSourceType.LiteFs or DataSourceType.DuckDb => IconGlyphs.EmbeddedDatabase,
            DataSourceType.Excel or DataSourceType.Csv => IconGlyphs.Excel,
            DataSourceType.BigQuery => IconGlyphs.Cloud,
            DataSourceType.AwsDynamodb or DataSourceType.Cosmosdb or DataSourceType.Bigtable or DataSourceType.Scylladb or DataSourceType.Cassandra or DataSourceType.Elasticsearch => IconGlyphs.NoSql,
            DataSourceType.Influxdb => IconGlyphs.TimeSeries,
            DataSourceType.File => IconGlyphs.File,
            DataSourceType.Odbc or DataSourceType.OleDb => IconGlyphs.Driver,
            DataSourceType.Mongodb or DataSourceType.Mongodbatlas or DataSourceType.Mongodbsrv or DataSourceType.DocumentDb => IconGlyphs.Mongo,
            DataSourceType.Redis or DataSourceType.Valkey or DataSourceType.KeyDb or DataSourceType.Dragonfly or DataSourceType.Memcached => IconGlyphs.Redis,
            DataSourceType.Memory => IconGlyphs.Database,
            _ => IconGlyphs.Datasource
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public sealed class NodeIconGlyphConverter : IValueConverter
{
    /// <summary>
    /// This is a shared stateless instance used to reuse the type-to-glyph mapping for nodes.
    /// </summary>
    private static readonly IconGlyphConverter DatasourceFallback = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The checks below run in a fixed order, and the first match wins: an explicit icon in the
        // metadata, then the role metadata, then the table flag, then the node kinds, and finally
        // the data-source type.
        if (value is not DataSourceNodeViewModel node)
        {
            return IconGlyphs.Datasource;
        }

        if (node.Model.Properties.TryGetValue(PinoutMetadataKeys.NodeIcon, out string? explicitGlyph)
            && !string.IsNullOrWhiteSpace(explicitGlyph))
        {
            return explicitGlyph;
        }

        if (node.Model.Properties.TryGetValue(PinoutMetadataKeys.NodeRole, out string? role)
            && !string.IsNullOrWhiteSpace(role))
        {
            // The role is trimmed and uppercased, so " fk " gives the foreign-key glyph; any other
            // non-blank role, such as "idx", gives the scalar glyph.
            return role.Trim().ToUpperInvariant() switch
            {
                "PK" => IconGlyphs.PinoutPrimaryKey,
                "FK" => IconGlyphs.PinoutForeignKey,
                "UK" => IconGlyphs.PinoutUnique,
                _ => IconGlyphs.PinoutScalar
            };
        }

        if (node.IsTable)
        {
            // For File tables the file-type text is checked for "LOG" before "CSV", so a value
            // containing both gets the file glyph.
            if (node.Type == DataSourceType.File && node.Model.Properties.TryGetValue(FilePropertyNames.FileType, out string? ft) && !string.IsNullOrWhiteSpace(ft))
            {
                string upper = ft.ToUpperInvariant();
                if (upper.Contains("LOG", StringComparison.Ordinal))
                {
                    return IconGlyphs.File;
                }
                if (upper.Contains("CSV", StringComparison.Ordinal))
                {
                    return IconGlyphs.Excel;
                }
            }

            return IconGlyphs.Table;
        }

        if (node.Kind == DataSourceNodeKind.Root)
        {
            return IconGlyphs.Table;
        }

        if (node.Kind == DataSourceNodeKind.Table || node.IsGraph)
        {
            return IconGlyphs.Cloud;
        }

        if (node.Kind == DataSourceNodeKind.Column || node.IsColumn)
        {
            return IconGlyphs.PinoutField;
        }

        // Placeholders with a real source type borrow that type's glyph; Unknown and Memory
        // placeholders get the file glyph.
        if (node.Kind == DataSourceNodeKind.Placeholder)
        {
            if (node.Type is not DataSourceType.Unknown and not DataSourceType.Memory)
            {
                return DatasourceFallback.Convert(node.Type, targetType, parameter, culture);
            }

            return IconGlyphs.File;
        }

        if (node.IsPlaceholder)
        {
            return IconGlyphs.Datasource;
        }

        return DatasourceFallback.Convert(node.Type, targetType, parameter, culture);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

/// <summary>
/// Primary-key/foreign-key or textual role metadata drives a subtle coloured dot on rows.
/// </summary>
public sealed class NodeBadgeBackgroundConverter : IValueConverter
{
    /// <summary>
    /// The neutral brush is looked up once, when the type is first used. It takes the fixed colour
    /// if no application is running or the resource key is not found.
    /// </summary>
    private static readonly Brush BrushNeutral = ResolveBrush(
        PreferenceColorResources.SchemaFallbackKey,
        new SolidColorBrush(Color.FromRgb(241, 245, 249)));

    private static readonly Brush BrushPk = new SolidColorBrush(Color.FromRgb(220, 252, 231));
    private static readonly Brush BrushFk = new SolidColorBrush(Color.FromRgb(254, 243, 199));
    private static readonly Brush BrushUnique = new SolidColorBrush(Color.FromRgb(254, 226, 226));

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, non-node values and nodes without a recognised role all get the neutral brush.
        return ResolveBadgeBrush(ResolveBadge(value as DataSourceNodeViewModel)) ?? BrushNeutral;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;

    private static string? ResolveBadge(DataSourceNodeViewModel? node)
    {
        if (node is null)
        {
            return null;
        }

        // A missing or blank role gives null, which Convert turns into the neutral brush.
        if (!node.Model.Properties.TryGetValue(PinoutMetadataKeys.NodeRole, out string? role)
            || string.IsNullOrWhiteSpace(role))
        {
            return null;
        }

        return role.Trim();
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so "PK" and " pk " both give the primary-key brush.
    /// Other roles give null, and the caller chooses the fallback.
    /// </summary>
    internal static Brush? ResolveBadgeBrush(string? role)
    {
        string token = NormalizeRoleToken(role);
        if (token is "pk" or "fk" or "uk")
        {
            return token switch
            {
                "pk" => BrushPk,
                "fk" => BrushFk,
                "uk" => BrushUnique,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// Endpoint-check statuses, grouped as the status foreground groups them: ok gets light green,
    /// warning amber and error red. Other statuses give null, so the caller chooses its fallback.
    /// </summary>
    internal static Brush? ResolveStatusBrush(string? status)
    {
        // The token is trimmed and lowercased before comparison, so only lowercase, trimmed forms
        // of the ResourceStrings values can match. The status groups reuse the three role brushes.
        string token = NormalizeRoleToken(status);
        return token switch
        {
            _ when token == ResourceStrings.ac() || token == ResourceStrings.aD() || token == ResourceStrings.ad() => BrushPk,
            _ when token == ResourceStrings.af() || token == ResourceStrings.aE() => BrushFk,
            _ when token == ResourceStrings.aG() || token == ResourceStrings.ae() || token == ResourceStrings.aF() => BrushUnique,
            _ => null
        };
    }

    private static Brush ResolveBrush(string key, Brush fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Null becomes the empty string, which matches no role or status.
    /// </summary>
    private static string NormalizeRoleToken(string? token) => token?.Trim().ToLowerInvariant() ?? string.Empty;
}

/// <summary>Contrast for role badges (letter on coloured dot).</summary>
public sealed class NodeBadgeForegroundConverter : IValueConverter
{
    /// <summary>
    /// As with the background converter, the neutral foreground is looked up once and falls back to
    /// a fixed slate colour.
    /// </summary>
    private static readonly Brush BrushNeutral = ResolveBrush(
        PreferenceColorResources.SchemaNodeForegroundKey,
        new SolidColorBrush(Color.FromRgb(51, 65, 85)));

    /// <summary>
    /// Each role colour is a darker shade paired with its background brush, so the letter stays
    /// readable on its dot.
    /// </summary>
    private static readonly Brush BrushOnPk = new SolidColorBrush(Color.FromRgb(22, 101, 52));
    private static readonly Brush BrushOnFk = new SolidColorBrush(Color.FromRgb(146, 64, 14));
    private static readonly Brush OnUnique = new SolidColorBrush(Color.FromRgb(153, 27, 27));

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        DataSourceNodeViewModel? node = value as DataSourceNodeViewModel;
        // A null node or a missing role key yields a null role, which normalizes to the empty
        // string and gives the neutral brush.
        string? role = node?.Model.Properties.TryGetValue(PinoutMetadataKeys.NodeRole, out string? r) == true ? r : null;

        return NormalizeRoleToken(role) switch
        {
            "pk" => BrushOnPk,
            "fk" => BrushOnFk,
            "uk" => OnUnique,
            _ => BrushNeutral
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;

    private static Brush ResolveBrush(string key, Brush fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? fallback;

    private static string NormalizeRoleToken(string? token) => token?.Trim().ToLowerInvariant() ?? string.Empty;
}
