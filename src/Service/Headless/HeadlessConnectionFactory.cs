/*
 * Serves one headless client over a stream. Each line read is parsed by ConfigureParser, the
 * answer's side effects are applied through ServiceUiHandler, and one answer line is written back.
 * The profile is added before pending login actions are answered, so those answers see it, and the
 * status is read last so it reflects both.
 */
using System.IO;
using System.Text;
using System.Threading;
using Shared.Client.Logic.Exceptions;
using Shared.Service.Configurator;

namespace Shared.Service.Headless;

/// <summary>
/// Runs one headless connection: reads line commands, hands them to the ConfigureParser and writes
/// one answer line for each.
/// </summary>
public class HeadlessConnectionFactory
{
    private readonly ConfigureParser _configureParser;
    private readonly ServiceUiHandler _serviceUiHandler;

    public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
    {
        _configureParser = configureParser;
        _serviceUiHandler = serviceUiHandler;
    }

    public async Task RunConnectionAsync(Stream stream, CancellationToken cancellationToken)
    {
        // leaveOpen keeps the stream open, so the caller still owns it after the connection ends.
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        // A UTF-8 encoding without a BOM keeps the first answer line free of stray leading bytes.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        writer.NewLine = "\n";
        // AutoFlush sends each answer before the next line is awaited.
        writer.AutoFlush = true;

        // The loop ends when ReadLineAsync returns null at the end of the stream.
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            await writer.WriteLineAsync(Apply(_configureParser.Parse(line)).AsMemory(), cancellationToken);
        }
    }

    private string Apply(ConfigureAnswer answer)
    {
        try
        {
            if (answer.ProfileUrl is not null)
            {
                _serviceUiHandler.SetProfileUrl(answer.ProfileUrl);
            }

            if (answer.ConfigurationChanged)
            {
                _serviceUiHandler.AnswerPendingLoginActions();
            }

            return answer.StatusRequested ? $"{answer.Text} {_serviceUiHandler.GetStatus()}" : answer.Text;
        }
        catch (ErrorMessageException e)
        {
            // A refused profile URL becomes an ERROR answer line instead of ending the connection.
            return $"{ConfigureParser.ErrorPrefix} {e.ErrorMessage}";
        }
    }
}
