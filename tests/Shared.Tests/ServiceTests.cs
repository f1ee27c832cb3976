using Shared.Client.Logic.Components.Setup;
using Shared.Service.Configurator;

namespace Shared.Tests;

public class ServiceTests
{
    [Theory]
    [InlineData("", "ERROR empty command")]
    [InlineData("   ", "ERROR empty command")]
    [InlineData("hello", "ERROR unknown command")]
    [InlineData("username", "ERROR username must not be empty")]
    [InlineData("password", "ERROR password must not be empty")]
    [InlineData("status now", "ERROR status takes no argument")]
    [InlineData("profile https://host/a b", "ERROR invalid profile URL")]
    [InlineData("profile evsatix://user@host/x", "ERROR invalid profile URL")]
    [InlineData("USERNAME  alice ", "OK username set")]
    [InlineData("status\r", "OK username=- password=unset")]
    public void ConfigureParserAnswersEachLineWithOneOkOrError(string line, string expectedStart)
    {
        var parser = new ConfigureParser(new ConfiguratorManager(), new Setup());

        var answer = parser.Parse(line);

        Assert.StartsWith(expectedStart, answer.Text);
        Assert.Equal(answer.Text == "OK username set", answer.ConfigurationChanged);
    }

    [Fact]
    public void CredentialsAreConfiguredOnlyOnceBothPartsAreSet()
    {
        var manager = new ConfiguratorManager();
        var parser = new ConfigureParser(manager, new Setup());

        parser.Parse("username alice");
        Assert.Null(manager.GetCredentials());

        Assert.True(parser.Parse("password  s3cret pass ").ConfigurationChanged);
        var credentials = manager.GetCredentials();
        Assert.Equal("alice", credentials.Username);
        Assert.Equal("s3cret pass ", credentials.SecurePassword.ToUnsecureString());
        Assert.Same(credentials, manager.GetCredentials());

        var status = parser.Parse("status");
        Assert.True(status.StatusRequested);
        Assert.Equal("OK username=alice password=set", status.Text);

        parser.Parse("password other");
        Assert.NotSame(credentials, manager.GetCredentials());
        Assert.Equal("", credentials.SecurePassword.ToUnsecureString().Trim('\0'));
    }
}
