/*
 * Shows the lab guide's markdown for the current UI culture, along with its title, a language
 * label and the source file path. Initialize loads the guide and then subscribes to
 * LocalizationManager change notifications, and Dispose removes that subscription. The
 * subscription handler, the refresh command and Initialize all funnel into ReloadForCulture. That
 * method asks LabGuideContentService for the path and the markdown and derives every displayed
 * value from them. The open-folder command works apart from the loaded content and opens the
 * Docs/lab-guide folder under the application base directory.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using DataSourceExplorer.Services;

namespace DataSourceExplorer
{
    public sealed class LabGuideViewModel : ViewModelBase
    {
        /// <summary>
        /// Each view model creates and owns its own content service instance.
        /// </summary>
        private readonly LabGuideContentService _labGuideContentService = new LabGuideContentService();
        private readonly ICommand openGuideFolderCommand;
        private readonly ICommand refreshCommand;

        private string markdownText = string.Empty;
        /// <summary>
        /// These localized defaults are read once at construction and stay until Initialize
        /// triggers the first reload.
        /// </summary>
        private string documentTitle = LocalizationManager.Instance["LabGitHubViewerTitle"];
        private string currentLanguageLabel = LocalizationManager.Instance["LabGuideLanguageEnglish"];
        private string sourcePath = string.Empty;

        public LabGuideViewModel()
        {
            this.openGuideFolderCommand = new RelayCommand(this.OpenGuideFolder);
            this.refreshCommand = new RelayCommand(this.Refresh);
        }

        public string MarkdownText
        {
            get => this.markdownText;
            private set => this.Set(ref this.markdownText, value, nameof(this.MarkdownText));
        }

        public string DocumentTitle
        {
            get => this.documentTitle;
            private set => this.Set(ref this.documentTitle, value, nameof(this.DocumentTitle));
        }

        public string CurrentLanguageLabel
        {
            get => this.currentLanguageLabel;
            private set => this.Set(ref this.currentLanguageLabel, value, nameof(this.CurrentLanguageLabel));
        }

        public string SourcePath
        {
            get => this.sourcePath;
            private set => this.Set(ref this.sourcePath, value, nameof(this.SourcePath));
        }

        public ICommand OpenGuideFolderCommand => this.openGuideFolderCommand;

        public ICommand RefreshCommand => this.refreshCommand;

        /// <summary>
        /// Each call loads the guide and adds another handler, so call it once and pair it with
        /// Dispose.
        /// </summary>
        public void Initialize()
        {
            this.ReloadForCulture(LocalizationManager.Instance.Culture);
            LocalizationManager.Instance.PropertyChanged += this.OnLocalizationChanged;
        }

        /// <summary>
        /// Unsubscribing keeps the LocalizationManager singleton from holding a reference to this
        /// view model after it is closed.
        /// </summary>
        public void Dispose()
        {
            LocalizationManager.Instance.PropertyChanged -= this.OnLocalizationChanged;
        }

        private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only indexer change notifications trigger a reload, which is how a change of
            // localized strings is reported. Any other property name is ignored.
            if (e.PropertyName == "Item[]" || e.PropertyName == "Item")
            {
                this.ReloadForCulture(LocalizationManager.Instance.Culture);
            }
        }

        private void Refresh()
        {
            this.ReloadForCulture(LocalizationManager.Instance.Culture);
        }

        private void ReloadForCulture(CultureInfo culture)
        {
            // The path and the markdown are fetched in separate calls with the same culture, so
            // SourcePath describes the file that supplied MarkdownText.
            var path = this._labGuideContentService.GetGuideFilePath(culture);
            var markdown = this._labGuideContentService.LoadGuideMarkdown(culture);

            this.SourcePath = path;
            this.MarkdownText = markdown;
            this.DocumentTitle = LabGuideContentService.ExtractTitle(markdown);

            // The label is chosen from the normalized folder name, but any unmatched culture falls
            // back to the raw culture.Name, not the normalized value.
            this.CurrentLanguageLabel = LabGuideContentService.NormalizeCultureFolder(culture.Name) switch
            {
                "en" => LocalizationManager.Instance["LabGuideLanguageEnglish"],
                "es" => LocalizationManager.Instance["LabGuideLanguageSpanish"],
                "fr" => LocalizationManager.Instance["LabGuideLanguageFrench"],
                "de" => LocalizationManager.Instance["LabGuideLanguageGerman"],
                "pt-BR" => LocalizationManager.Instance["LabGuideLanguagePortugueseBrazil"],
                _ => culture.Name
            };
        }

        private void OpenGuideFolder()
        {
            // Any exception from creating the folder or starting the process is swallowed, so the
            // command gives no feedback on failure.
            try
            {
                var guideFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Docs", "lab-guide");
                // The folder is created if it is missing, so the file explorer always receives an
                // existing directory.
                if (!Directory.Exists(guideFolder))
                {
                    Directory.CreateDirectory(guideFolder);
                }

                // The folder path is wrapped in quotes so that spaces in the install path do not
                // split it into several arguments.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $@"""{guideFolder}""",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }
}
