/*
 * Shows a prepared chart page in a WebView2 control, using the environment from
 * WebView2EnvironmentService.
 */
using System.Windows;
using DataSourceExplorer.Services;

namespace DataSourceExplorer.Views;

/// <summary>A workbook chart's page (HTML with the SVG the chart exporter rendered), shown in WebView2.</summary>
public partial class GraphPreviewWindow : Window
{
    public GraphPreviewWindow(string nodeName, string title, string chartPage)
    {
        InitializeComponent();
        Title = $"{nodeName} – {title}";
        // The control is initialised and navigated only after Loaded. A failure in either step is
        // logged and shown in a message box rather than escaping the async handler.
        Loaded += async (_, _) =>
        {
            try
            {
                await ChartView.EnsureCoreWebView2Async(await WebView2EnvironmentService.GetEnvironmentAsync());
                ChartView.NavigateToString(chartPage);
            }
            catch (Exception ex)
            {
                AppLog.Error(nameof(GraphPreviewWindow), ex);
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }
}
