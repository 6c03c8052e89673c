/*
 * Checks that a known key resolves to its neutral English text and an unknown key comes back
 * unchanged.
 */
using Developer_Environment;

namespace DataSourceExplorer.App.Tests;

public class LocalizationTests
{
    [Fact]
    public void Keys_resolve_from_the_neutral_strings_and_unknown_keys_come_back_as_themselves()
    {
        Assert.Equal("Error", LocalizationManager.Instance[ESB.Msg_Error]);
        Assert.Equal("no.such.key", LocalizationManager.Instance["no.such.key"]);
    }
}
