/*
 * Constant keys that the feature windows pass to the localizer to fetch their resource text. Each
 * value comes from nameof, so it is exactly the constant's own identifier: AiAdvisorReady holds
 * "AiAdvisorReady". The nested DeployExport and Routing classes put a dotted prefix before the
 * identifier, giving values such as "DeployExport.PresetCapabilityDraftOnly". Callers such as
 * MainViewModel.Jobs pass these to Localize or to the localization manager's indexer instead of
 * spelling the strings out. Because the values are const, they are compiled into each caller, so a
 * changed key takes effect only when the callers are rebuilt.
 */
namespace DataSourceExplorer;

/// <summary>
/// Localization keys of the feature windows: each value is its key in Localization/Strings.resx.
/// </summary>
public static class LocalizationKeys
{
    /// <summary>
    /// The AiAdvisor group starts here. Because each value is produced by nameof, renaming a
    /// constant with a refactoring tool also changes the key it looks up, so the matching resource
    /// entry has to be renamed with it or the lookup will no longer find it.
    /// </summary>
    public const string AiAdvisorAnalysisCancelled = nameof(AiAdvisorAnalysisCancelled);
    public const string AiAdvisorAnalysisComplete = nameof(AiAdvisorAnalysisComplete);
    public const string AiAdvisorAnalysisFailed = nameof(AiAdvisorAnalysisFailed);
    public const string AiAdvisorAnalyzeToPreviewDatabaseDesign = nameof(AiAdvisorAnalyzeToPreviewDatabaseDesign);
    /// <summary>
    /// These three keys name separate resource entries for different API key states; which one is
    /// shown is decided by the code that reads them.
    /// </summary>
    public const string AiAdvisorApiKeyMissing = nameof(AiAdvisorApiKeyMissing);
    public const string AiAdvisorApiKeyNotRequired = nameof(AiAdvisorApiKeyNotRequired);
    public const string AiAdvisorApiKeyOptional = nameof(AiAdvisorApiKeyOptional);
    public const string AiAdvisorApiKeySavedOnPc = nameof(AiAdvisorApiKeySavedOnPc);
    /// <summary>
    /// By its name, this entry is a format template. Entries like it are filled with arguments by a
    /// formatting lookup, such as LocalizeFormat in MainViewModel.Jobs, rather than shown as they
    /// are.
    /// </summary>
    public const string AiAdvisorApiKeyUsingEnvVarFormat = nameof(AiAdvisorApiKeyUsingEnvVarFormat);
    public const string AiAdvisorAskingOurAi = nameof(AiAdvisorAskingOurAi);
    /// <summary>
    /// The value is the key string "AiAdvisorBulletCharDash", not a dash character. The character
    /// itself lives in the resource entry, so it can be changed per language without editing code.
    /// The same holds for AiAdvisorCharColon.
    /// </summary>
    public const string AiAdvisorBulletCharDash = nameof(AiAdvisorBulletCharDash);
    public const string AiAdvisorCharColon = nameof(AiAdvisorCharColon);
    public const string AiAdvisorCheckFailed = nameof(AiAdvisorCheckFailed);
    public const string AiAdvisorChecking = nameof(AiAdvisorChecking);
    public const string AiAdvisorDesignPreviewColumnsLabel = nameof(AiAdvisorDesignPreviewColumnsLabel);
    public const string AiAdvisorDesignPreviewForeignKeysLabel = nameof(AiAdvisorDesignPreviewForeignKeysLabel);
    /// <summary>
    /// The identifier itself ends in Format, so the key does too; the resource entry must use this
    /// full name.
    /// </summary>
    public const string AiAdvisorDesignPreviewTablesAndRelationsHeaderFormat = nameof(AiAdvisorDesignPreviewTablesAndRelationsHeaderFormat);
    public const string AiAdvisorDeterministicResultNoAiRequested = nameof(AiAdvisorDeterministicResultNoAiRequested);
    public const string AiAdvisorDraftTargetNamePrefix = nameof(AiAdvisorDraftTargetNamePrefix);
    public const string AiAdvisorDraftTargetsCreatedFormat = nameof(AiAdvisorDraftTargetsCreatedFormat);
    public const string AiAdvisorDraftTargetsNone = nameof(AiAdvisorDraftTargetsNone);
    public const string AiAdvisorEnhancementComplete = nameof(AiAdvisorEnhancementComplete);
    public const string AiAdvisorEnhancementFailedFormat = nameof(AiAdvisorEnhancementFailedFormat);
    public const string AiAdvisorExportReportDialogTitle = nameof(AiAdvisorExportReportDialogTitle);
    public const string AiAdvisorExportReportMarkdownFilter = nameof(AiAdvisorExportReportMarkdownFilter);
    public const string AiAdvisorFoundModelsFormat = nameof(AiAdvisorFoundModelsFormat);
    public const string AiAdvisorLicenseRequired = nameof(AiAdvisorLicenseRequired);
    public const string AiAdvisorNarrativeLogicalModelReasoningHeader = nameof(AiAdvisorNarrativeLogicalModelReasoningHeader);
    public const string AiAdvisorNarrativeMigrationStepsHeader = nameof(AiAdvisorNarrativeMigrationStepsHeader);
    public const string AiAdvisorNarrativeRepetitionInsightsHeader = nameof(AiAdvisorNarrativeRepetitionInsightsHeader);
    public const string AiAdvisorNarrativeRisksToReviewHeader = nameof(AiAdvisorNarrativeRisksToReviewHeader);
    public const string AiAdvisorNarrativeWhySelectedDestinationsHeader = nameof(AiAdvisorNarrativeWhySelectedDestinationsHeader);
    public const string AiAdvisorNoAiNarrativeReturned = nameof(AiAdvisorNoAiNarrativeReturned);
    public const string AiAdvisorNoDestinationSelected = nameof(AiAdvisorNoDestinationSelected);
    public const string AiAdvisorNoInspectableOverlaps = nameof(AiAdvisorNoInspectableOverlaps);
    public const string AiAdvisorNoMigrationStepsReturned = nameof(AiAdvisorNoMigrationStepsReturned);
    public const string AiAdvisorNoModelsReturned = nameof(AiAdvisorNoModelsReturned);
    public const string AiAdvisorNoStrongMatchesFoundFormat = nameof(AiAdvisorNoStrongMatchesFoundFormat);
    public const string AiAdvisorNoStrongOverlapsButCandidatesFormat = nameof(AiAdvisorNoStrongOverlapsButCandidatesFormat);
    public const string AiAdvisorNoStrongOverlapsFound = nameof(AiAdvisorNoStrongOverlapsFound);
    /// <summary>
    /// Each normalization mode (3nf, Bcnf, Raw) has one key for its title and one for its
    /// description, so a new mode needs both entries.
    /// </summary>
    public const string AiAdvisorNormalizationMode3nfDescription = nameof(AiAdvisorNormalizationMode3nfDescription);
    public const string AiAdvisorNormalizationMode3nfTitle = nameof(AiAdvisorNormalizationMode3nfTitle);
    public const string AiAdvisorNormalizationModeBcnfDescription = nameof(AiAdvisorNormalizationModeBcnfDescription);
    public const string AiAdvisorNormalizationModeBcnfTitle = nameof(AiAdvisorNormalizationModeBcnfTitle);
    public const string AiAdvisorNormalizationModeRawDescription = nameof(AiAdvisorNormalizationModeRawDescription);
    public const string AiAdvisorNormalizationModeRawTitle = nameof(AiAdvisorNormalizationModeRawTitle);
    public const string AiAdvisorNotAnalyzed = nameof(AiAdvisorNotAnalyzed);
    public const string AiAdvisorOnlineBlockedByPrivacy = nameof(AiAdvisorOnlineBlockedByPrivacy);
    public const string AiAdvisorPossibleDuplicateSummaryFormat = nameof(AiAdvisorPossibleDuplicateSummaryFormat);
    public const string AiAdvisorPreviewAvailableForSqlAndMySql = nameof(AiAdvisorPreviewAvailableForSqlAndMySql);
    public const string AiAdvisorPrivacyLocal = nameof(AiAdvisorPrivacyLocal);
    public const string AiAdvisorPrivacyOnline = nameof(AiAdvisorPrivacyOnline);
    public const string AiAdvisorProgressReady = nameof(AiAdvisorProgressReady);
    /// <summary>
    /// The trailing "Key" is part of the identifier, so the key is
    /// "AiAdvisorProviderCompatibleOnlinePrefixKey" with that suffix.
    /// AiAdvisorProviderOnlinePrefixKey is built the same way.
    /// </summary>
    public const string AiAdvisorProviderCompatibleOnlinePrefixKey = nameof(AiAdvisorProviderCompatibleOnlinePrefixKey);
    public const string AiAdvisorProviderLocal = nameof(AiAdvisorProviderLocal);
    public const string AiAdvisorProviderLocalCompat = nameof(AiAdvisorProviderLocalCompat);
    public const string AiAdvisorProviderOnlinePrefixKey = nameof(AiAdvisorProviderOnlinePrefixKey);
    public const string AiAdvisorProviderUsingPrefix = nameof(AiAdvisorProviderUsingPrefix);
    public const string AiAdvisorRawPreservesSourceTables = nameof(AiAdvisorRawPreservesSourceTables);
    public const string AiAdvisorReady = nameof(AiAdvisorReady);
    /// <summary>
    /// The AiAdvisorReport keys name headers and prefixes of the exported report. They are ordinary
    /// keys like the rest and carry no extra structure.
    /// </summary>
    public const string AiAdvisorReportClosestPossibleOverlapsHeader = nameof(AiAdvisorReportClosestPossibleOverlapsHeader);
    public const string AiAdvisorReportExportTitle = nameof(AiAdvisorReportExportTitle);
    public const string AiAdvisorReportFieldsPrefix = nameof(AiAdvisorReportFieldsPrefix);
    public const string AiAdvisorReportGeneratedAtPrefix = nameof(AiAdvisorReportGeneratedAtPrefix);
    public const string AiAdvisorReportLogicalModelHeader = nameof(AiAdvisorReportLogicalModelHeader);
    public const string AiAdvisorReportMigrationPlanHeader = nameof(AiAdvisorReportMigrationPlanHeader);
    public const string AiAdvisorReportNoStrongOverlaps = nameof(AiAdvisorReportNoStrongOverlaps);
    public const string AiAdvisorReportObjectsPrefix = nameof(AiAdvisorReportObjectsPrefix);
    public const string AiAdvisorReportOfflineLocalNote = nameof(AiAdvisorReportOfflineLocalNote);
    public const string AiAdvisorReportOnlineConsultantNarrativeHeader = nameof(AiAdvisorReportOnlineConsultantNarrativeHeader);
    public const string AiAdvisorReportOverlapFindingsHeader = nameof(AiAdvisorReportOverlapFindingsHeader);
    public const string AiAdvisorReportOverlapsConfirmedPrefix = nameof(AiAdvisorReportOverlapsConfirmedPrefix);
    public const string AiAdvisorReportOverlapsIncludingCandidatesPrefix = nameof(AiAdvisorReportOverlapsIncludingCandidatesPrefix);
    public const string AiAdvisorReportPrivacyNoteBody = nameof(AiAdvisorReportPrivacyNoteBody);
    public const string AiAdvisorReportPrivacyNoteHeader = nameof(AiAdvisorReportPrivacyNoteHeader);
    public const string AiAdvisorReportRecommendedDestinationsHeader = nameof(AiAdvisorReportRecommendedDestinationsHeader);
    public const string AiAdvisorReportSourceProfilesHeader = nameof(AiAdvisorReportSourceProfilesHeader);
    public const string AiAdvisorReportSourcesPrefix = nameof(AiAdvisorReportSourcesPrefix);
    public const string AiAdvisorRouteToDeployablesFallback = nameof(AiAdvisorRouteToDeployablesFallback);
    public const string AiAdvisorSendRouteStatusFormat = nameof(AiAdvisorSendRouteStatusFormat);
    public const string AiAdvisorShowingLikelyAndPossibleOverlapsFormat = nameof(AiAdvisorShowingLikelyAndPossibleOverlapsFormat);
    public const string AiAdvisorShowingStrongOverlapsFormat = nameof(AiAdvisorShowingStrongOverlapsFormat);
    public const string AiAdvisorUnhandledException = nameof(AiAdvisorUnhandledException);
    /// <summary>
    /// Keys from here on belong to other windows. They have no prefix; only the naming keeps them
    /// apart from the AiAdvisor group.
    /// </summary>
    public const string DialogTitleDraftTargets = nameof(DialogTitleDraftTargets);
    /// <summary>
    /// Help keys cover the help reader's pause and resume states and the help video's status lines.
    /// </summary>
    public const string HelpPause = nameof(HelpPause);
    public const string HelpPausedStatus = nameof(HelpPausedStatus);
    public const string HelpPreparing = nameof(HelpPreparing);
    public const string HelpReading = nameof(HelpReading);
    public const string HelpResume = nameof(HelpResume);
    public const string HelpTopicsCount = nameof(HelpTopicsCount);
    public const string HelpVideoStatusIdle = nameof(HelpVideoStatusIdle);
    public const string HelpVideoStatusMissing = nameof(HelpVideoStatusMissing);
    public const string HelpVideoStatusPlaying = nameof(HelpVideoStatusPlaying);
    public const string HelpVideoStatusReady = nameof(HelpVideoStatusReady);
    public const string HelpVideoStatusSubtitleFallback = nameof(HelpVideoStatusSubtitleFallback);
    public const string HelpVideoStatusVoice = nameof(HelpVideoStatusVoice);
    public const string HelpVideoTitle = nameof(HelpVideoTitle);
    public const string HelpVideoTitleFormat = nameof(HelpVideoTitleFormat);
    public const string HelpVoiceMissing = nameof(HelpVoiceMissing);
    public const string HelpVoiceReady = nameof(HelpVoiceReady);
    public const string HelpVoiceUnavailable = nameof(HelpVoiceUnavailable);
    /// <summary>
    /// Model keys name messages for the model views; ModelColumnLoadFailed and
    /// ModelRowFieldBuildFailed name failure texts.
    /// </summary>
    public const string ModelColumnLoadFailed = nameof(ModelColumnLoadFailed);
    public const string ModelRemoteEngineEnabled = nameof(ModelRemoteEngineEnabled);
    public const string ModelRowFieldBuildFailed = nameof(ModelRowFieldBuildFailed);
    /// <summary>
    /// One key for each plugin status shown in the plugins list.
    /// </summary>
    public const string PluginStatusActive = nameof(PluginStatusActive);
    public const string PluginStatusDisabled = nameof(PluginStatusDisabled);
    public const string PluginStatusError = nameof(PluginStatusError);
    public const string PluginStatusWaiting = nameof(PluginStatusWaiting);
    public const string ResultViewStepProgressFormat = nameof(ResultViewStepProgressFormat);
    /// <summary>
    /// SupportChat keys cover the chat window's labels, its two modes and its empty-result text.
    /// </summary>
    public const string SupportChatAssistant = nameof(SupportChatAssistant);
    public const string SupportChatClear = nameof(SupportChatClear);
    public const string SupportChatContext = nameof(SupportChatContext);
    public const string SupportChatContextNone = nameof(SupportChatContextNone);
    public const string SupportChatModeAi = nameof(SupportChatModeAi);
    public const string SupportChatModeLocal = nameof(SupportChatModeLocal);
    public const string SupportChatNoResult = nameof(SupportChatNoResult);
    public const string SupportChatOpenHint = nameof(SupportChatOpenHint);
    public const string SupportChatSources = nameof(SupportChatSources);
    public const string SupportChatWelcome = nameof(SupportChatWelcome);
    public const string SupportChatYou = nameof(SupportChatYou);
    /// <summary>
    /// For the tables panel's empty state, each of the two cases (no source, no tables) has a title
    /// key and a hint key.
    /// </summary>
    public const string TablesEmptyHintNoSource = nameof(TablesEmptyHintNoSource);
    public const string TablesEmptyHintNoTables = nameof(TablesEmptyHintNoTables);
    public const string TablesEmptyTitleNoSource = nameof(TablesEmptyTitleNoSource);
    public const string TablesEmptyTitleNoTables = nameof(TablesEmptyTitleNoTables);
    /// <summary>
    /// Workspace file dialog filter keys; the filter text itself comes from the resource entry.
    /// </summary>
    public const string WorkspaceFilterJsonXml = nameof(WorkspaceFilterJsonXml);
    public const string WorkspaceFilterXml = nameof(WorkspaceFilterXml);

    /// <summary>
    /// Inside a nested class, nameof yields only the simple member name, so the "DeployExport."
    /// prefix is joined on by hand. Joining two constants is still a constant expression, which is
    /// why these fields can remain const.
    /// </summary>
    public static class DeployExport
    {
        /// <summary>
        /// Gives "DeployExport.PresetCapabilityCertificationFormat"; the resource entry must carry
        /// the dotted name.
        /// </summary>
        public const string PresetCapabilityCertificationFormat = "DeployExport." + nameof(PresetCapabilityCertificationFormat);
        public const string PresetCapabilityDraftOnly = "DeployExport." + nameof(PresetCapabilityDraftOnly);
        public const string PresetCapabilityDraftOnlyHelp = "DeployExport." + nameof(PresetCapabilityDraftOnlyHelp);
        public const string PresetCapabilityExecutableHelp = "DeployExport." + nameof(PresetCapabilityExecutableHelp);
        public const string PresetCapabilityExecutablePrefix = "DeployExport." + nameof(PresetCapabilityExecutablePrefix);
        public const string PresetCapabilityMethodFormat = "DeployExport." + nameof(PresetCapabilityMethodFormat);
    }

    /// <summary>
    /// Same scheme as DeployExport, with the "Routing." prefix.
    /// </summary>
    public static class Routing
    {
        /// <summary>
        /// Gives "Routing.ValidMappingSummary".
        /// </summary>
        public const string ValidMappingSummary = "Routing." + nameof(ValidMappingSummary);
    }
}
