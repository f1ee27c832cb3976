/*
 * Tests service mode end to end and the configure line parser on its own. The first test starts a
 * ServiceApp on a TCP endpoint whose address the service writes to a file in the data folder. It
 * then sends the commands one line at a time, each answered by one line. Status is polled until
 * the expected state appears, first a sign-in error from a wrong password and then a live
 * connection. The other tests call ConfigureParser directly, checking each answer's text and flags
 * and how username and password combine into credentials in ConfiguratorManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;

namespace Shared.Tests;

/// <summary>
/// Service mode: a headless client configures the service through its line endpoint.
/// </summary>
[Collection(ControllerStandInCollection.Name)]
public class ServiceTests(ControllerStandInFixture standIn) : IDisposable
{
    /// <summary>
    /// Each test gets its own data folder, which Dispose deletes with its content.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("service-client-").FullName;

    [Fact]
    public async Task HeadlessClientConfiguresTheServiceWhichSignsInAndAnswersStatus()
    {
        var factory = new LogicFactory(_dataFolder, ClientType.Desktop, isService: true);
        using var service = new ServiceApp(factory.StatusProvider, new TcpServiceServerCommunicationFactory(0),
            new ConfiguratorManager(), new AlwaysOnHeadlessPlatformTools(), factory, _dataFolder);
        await service.StartService();
        // The endpoint is read from the file the service writes, so the test does not need to know
        // the port in advance.
        var endpoint = IPEndPoint.Parse(File.ReadAllText(Path.Combine(_dataFolder, ServiceListener.EndpointFileName)));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(endpoint);
        using var reader = new StreamReader(tcp.GetStream());
        await using var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };

        async Task<string> Send(string line)
        {
            await writer.WriteLineAsync(line);
            return await reader.ReadLineAsync();
        }

        async Task<string> WaitForStatus(string expected)
        {
            // Polls every 100 ms for up to 15 seconds. Sign-in happens in the background, so a
            // single status request could arrive too early.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; await Task.Delay(100))
            {
                var status = await Send("status");
                if (Regex.IsMatch(status, expected))
                {
                    return status;
                }
            }

            // After the deadline, one more status is returned, so the failing assertion shows the
            // last actual state.
            return await Send("status");
        }

        // The profile URL comes from the shared fixture's server.
        Assert.StartsWith("OK profile set", await Send($"profile {standIn.Server.ProfileUrls().First().url}"));
        Assert.Equal("OK username set", await Send("username alice"));
        Assert.Equal("OK password set", await Send("password wrong"));
        Assert.EndsWith("pending=credentialsLogin error=Invalid username or password.",
            await WaitForStatus("error=Invalid username or password."));

        await Send("password secret-a");
        // Once signed in, no error or pending action remains, shown by pending=-.
        Assert.Matches("^OK profiles=Stand-in controller username=alice password=set connection=(LoggedIn|Connected) sites=.+ pending=-$",
            await WaitForStatus("connection=(LoggedIn|Connected)"));
    }

    [Theory]
    [InlineData("", "ERROR empty command")]
    [InlineData("hello", "ERROR unknown command")]
    [InlineData("username", "ERROR username must not be empty")]
    [InlineData("password", "ERROR password must not be empty")]
    [InlineData("status now", "ERROR status takes no argument")]
    [InlineData("profile https://host/a b", "ERROR The address is not a valid profile URL.")]
    [InlineData("profile https://host/x", "ERROR A profile URL starts with")]
    [InlineData("USERNAME  alice ", "OK username set")]
    [InlineData("status\r", "OK profiles=- username=- password=unset")]
    public void ConfigureParserAnswersEachLineWithOneOkOrError(string line, string expectedStart)
    {
        var parser = new ConfigureParser(new ConfiguratorManager(), new Setup(Path.Combine(_dataFolder, "profiles.json")));

        var answer = parser.Parse(line);

        Assert.StartsWith(expectedStart, answer.Text);
        // Among these lines, only setting a username reports a configuration change.
        Assert.Equal(answer.Text == "OK username set", answer.ConfigurationChanged);
    }

    [Fact]
    public void CredentialsAreConfiguredOnceBothPartsAreSetAndReplacedAsAWhole()
    {
        var manager = new ConfiguratorManager();
        var parser = new ConfigureParser(manager, new Setup(Path.Combine(_dataFolder, "profiles.json")));

        parser.Parse("username alice");
        // A username alone gives no credentials yet.
        Assert.Null(manager.GetCredentials());

        // Only the single space after the command is removed; the password keeps its own leading
        // and trailing spaces.
        Assert.True(parser.Parse("password  s3cret pass ").ConfigurationChanged);
        var credentials = manager.GetCredentials();
        Assert.Equal("alice", credentials.Username);
        Assert.Equal(" s3cret pass ", credentials.SecurePassword.ToUnsecureString());
        // The same credentials instance is returned until one part changes.
        Assert.Same(credentials, manager.GetCredentials());

        var status = parser.Parse("status");
        Assert.True(status.StatusRequested);
        Assert.Equal("OK profiles=- username=alice password=set", status.Text);

        parser.Parse("password other");
        // Changing the password replaces the credentials object instead of changing it in place.
        Assert.NotSame(credentials, manager.GetCredentials());
        Assert.Equal("other", manager.GetCredentials().SecurePassword.ToUnsecureString());
    }

    public void Dispose()
    {
        Directory.Delete(_dataFolder, true);
    }
}
