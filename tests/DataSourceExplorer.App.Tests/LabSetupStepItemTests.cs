/*
 * Checks the glyph, text and brush key a checklist step shows for each status.
 */
namespace DataSourceExplorer.App.Tests;

public class LabSetupStepItemTests
{
    [Fact]
    public void A_warning_step_shows_as_a_warning_not_as_pending()
    {
        var step = new LabSetupStepItem { Name = "Remote host" };
        // A new step starts pending and shows the localized LabPending text.
        Assert.Equal(LocalizationManager.Instance["LabPending"], step.StatusText);
        step.Status = LabSetupStepStatus.Warning;
        Assert.Equal(("⚠️", "Warning", "WarnBrush"), (step.StatusGlyph, step.StatusText, step.StatusBrush));
        step.Status = LabSetupStepStatus.Passed;
        Assert.Equal(("✅", "Passed", "PassBrush"), (step.StatusGlyph, step.StatusText, step.StatusBrush));
    }
}
