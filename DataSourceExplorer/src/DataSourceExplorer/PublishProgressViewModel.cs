/*
 * Holds the state of a publish progress view: step counts, the current message, the step text, an
 * accumulated log and a cancel command. Callers report progress through SetStep or Update, which
 * clamp the counts and build the step text, while AppendLine grows the log. Cancelling sets
 * IsCancelling, which disables the command, and then raises CancelRequested.
 */
using System;
using System.Text;

namespace DataSourceExplorer;

public sealed class PublishProgressViewModel : ViewModelBase
{
    private int _totalSteps = 1;
    private int _currentStep;
    private string _currentMessage = string.Empty;
    private string _stepText = string.Empty;
    private string _logText = string.Empty;
    private readonly StringBuilder _log = new StringBuilder();
    private bool _isCancelling;
    private Action _cancelRequested;
    private readonly RelayCommand _cancelCommand;

    public int TotalSteps
    {
        get => _totalSteps;
        set
        {
            // A zero or negative total becomes 1, so the progress maximum is never zero.
            int resolved = value <= 0 ? 1 : value;
            if (Set(ref _totalSteps, resolved))
            {
                Raise(nameof(ProgressValue));
            }
        }
    }

    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            int resolved = value < 0 ? 0 : value;
            if (Set(ref _currentStep, resolved))
            {
                Raise(nameof(ProgressValue));
            }
        }
    }

    /// <summary>
    /// CurrentStep is clamped to the range 0 to TotalSteps; for example, step 7 of 5 shows as 5.
    /// </summary>
    public double ProgressValue => Math.Min(TotalSteps, Math.Max(0, CurrentStep));

    public string CurrentMessage
    {
        get => _currentMessage;
        set => Set(ref _currentMessage, value);
    }

    public string StepText
    {
        get => _stepText;
        set => Set(ref _stepText, value);
    }

    public string LogText
    {
        get => _logText;
        set => Set(ref _logText, value);
    }

    public bool IsCancelling
    {
        get => _isCancelling;
        set
        {
            if (Set(ref _isCancelling, value))
            {
                _cancelCommand.RaiseCanExecuteChanged();
                Raise(nameof(CanCancel));
            }
        }
    }

    public bool CanCancel => !IsCancelling;

    public event Action CancelRequested
    {
        add => _cancelRequested += value;
        remove => _cancelRequested -= value;
    }

    public RelayCommand CancelCommand => _cancelCommand;

    public PublishProgressViewModel()
    {
        _cancelCommand = new RelayCommand(OnCancel, CanExecuteCancel);
    }

    public void AppendLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        _log.AppendLine(line);
        // LogText is rebuilt from the whole builder on each call, so it always holds every
        // non-blank line logged so far.
        LogText = _log.ToString();
    }

    public void SetStep(int step, int totalSteps, string message)
    {
        // The total is set before the step so that ProgressValue is recomputed against the new
        // total. The step text uses the arguments as passed, not the clamped values.
        TotalSteps = totalSteps;
        CurrentStep = step;
        CurrentMessage = message;
        StepText = string.Format(LocalizationManager.Instance[LocalizationKeys.ResultViewStepProgressFormat], step, totalSteps);
    }

    /// <summary>
    /// The generator's progress report; its percent is the completed steps over the total, which
    /// ProgressValue already shows.
    /// </summary>
    public void Update(int percent, string message, int completedSteps, int totalSteps) => SetStep(completedSteps, totalSteps, message);

    private void OnCancel()
    {
        if (IsCancelling)
        {
            return;
        }

        // IsCancelling is set before the handlers run, which disables the command. A repeated
        // click therefore raises CancelRequested only once, unless something sets IsCancelling
        // back to false.
        IsCancelling = true;
        _cancelRequested?.Invoke();
    }

    private bool CanExecuteCancel()
    {
        return CanCancel;
    }
}
