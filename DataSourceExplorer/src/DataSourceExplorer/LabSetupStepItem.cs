/*
 * Represents one row of a lab setup checklist. Name and Description are fixed at initialization,
 * while Detail and Status can change and raise notifications. When Status changes, it also
 * re-raises its three derived display properties: a glyph, localized text and a brush resource
 * key. Each of these is computed from a switch on the current status.
 */
using DataSourceExplorer.Services;

namespace DataSourceExplorer
{
    public sealed class LabSetupStepItem : ViewModelBase
    {
        /// <summary>
        /// These fields are readonly and are only assigned through the init accessors, so a row's
        /// identity cannot change after it is created.
        /// </summary>
        private readonly string name = string.Empty;
        private readonly string description = string.Empty;
        private LabSetupStepStatus labSetupStepStatus;
        private string detail = string.Empty;

        public string Name
        {
            get => this.name;
            init => this.name = value;
        }

        public string Description
        {
            get => this.description;
            init => this.description = value;
        }

        public string Detail
        {
            get => this.detail;
            set => this.Set(ref this.detail, value, nameof(this.Detail));
        }

        public LabSetupStepStatus Status
        {
            get => this.labSetupStepStatus;
            set
            {
                // Set returns true only when the value actually changed, so the dependent
                // properties are re-raised only then.
                if (this.Set(ref this.labSetupStepStatus, value, nameof(this.Status)))
                {
                    this.Raise(nameof(this.StatusGlyph));
                    this.Raise(nameof(this.StatusText));
                    this.Raise(nameof(this.StatusBrush));
                }
            }
        }

        /// <summary>
        /// Skipped and Warning share the same glyph, and any status not listed falls back to a
        /// bullet.
        /// </summary>
        public string StatusGlyph => this.Status switch
        {
            LabSetupStepStatus.Running => "⏳",
            LabSetupStepStatus.Passed => "✅",
            LabSetupStepStatus.Failed => "❌",
            LabSetupStepStatus.Skipped => "⚠️",
            LabSetupStepStatus.Warning => "⚠️",
            _ => "•"
        };

        /// <summary>
        /// The text is looked up on every read, so it reflects the language in effect when a
        /// binding last re-read it.
        /// </summary>
        public string StatusText => this.Status switch
        {
            LabSetupStepStatus.Running => LocalizationManager.Instance["LabRunning"],
            LabSetupStepStatus.Passed => LocalizationManager.Instance["LabPass"],
            LabSetupStepStatus.Failed => LocalizationManager.Instance["LabFail"],
            LabSetupStepStatus.Skipped => LocalizationManager.Instance["LabSkip"],
            LabSetupStepStatus.Warning => LocalizationManager.Instance["LabWarning"],
            _ => LocalizationManager.Instance["LabPending"]
        };

        /// <summary>
        /// This returns a resource key name rather than a brush. Warning and any unlisted status
        /// fall through to "WarnBrush".
        /// </summary>
        public string StatusBrush => this.Status switch
        {
            LabSetupStepStatus.Passed => "PassBrush",
            LabSetupStepStatus.Failed => "FailBrush",
            LabSetupStepStatus.Running => "InfoBrush",
            LabSetupStepStatus.Skipped => "WarnBrush",
            _ => "WarnBrush"
        };
    }
}
