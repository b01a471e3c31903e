/*
 * Polls for a launched tool's startup. UntilAsync loops on caller-supplied ready and exit checks
 * until one settles, the timeout passes or cancellation arrives. ResponseAsync builds a ready
 * check that reads and validates the JSON response file named in a coordination request.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Genesis.Studio.Core;

public static class LaunchWait
{
    public static async Task UntilAsync(
        Func<bool> ready,
        Func<bool> exited,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Ready is tested before exit and timeout, so a tool that signalled readiness and then
            // closed still succeeds, and a zero timeout still gets one check.
            if (ready())
            {
                return;
            }
            if (exited())
            {
                throw new InvalidOperationException("The tool closed before startup completed.");
            }
            if (clock.Elapsed >= timeout)
            {
                throw new TimeoutException(
                    "Startup is taking longer than expected. Check the tool's window before retrying. Studio has not closed the tool.");
            }

            // Polls every 200 ms; cancellation during the delay ends the wait with an exception
            // from Task.Delay.
            await Task.Delay(200, cancellationToken);
        }
    }

    public static async Task<GenesisCoordinationResponse> ResponseAsync(
        GenesisCoordinationRequest request,
        Func<bool> exited,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        GenesisCoordinationResponse? response = null;
        await UntilAsync(
            () =>
            {
                if (!File.Exists(request.ResponsePath))
                {
                    return false;
                }

                try
                {
                    response = JsonSerializer.Deserialize<GenesisCoordinationResponse>(
                        File.ReadAllText(request.ResponsePath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException exception)
                {
                    throw new InvalidDataException(
                        "Validator returned an unreadable handoff response.", exception);
                }
                if (response is null)
                {
                    throw new InvalidDataException("Validator returned an empty handoff response.");
                }
                // A response for another request or product is treated as not yet present, so
                // polling continues until a matching file replaces it.
                if (response.RequestId != request.RequestId ||
                    response.ProductId != request.TargetProductId)
                {
                    return false;
                }
                // Exceptions thrown inside this check escape UntilAsync at once and end the wait.
                // A valid response needs schema 1, a set completion time with zero UTC offset and
                // a non-blank message.
                if (response.SchemaVersion != 1 ||
                    response.CompletedAtUtc == default ||
                    response.CompletedAtUtc.Offset != TimeSpan.Zero ||
                    string.IsNullOrWhiteSpace(response.Message))
                {
                    throw new InvalidDataException("Validator returned an invalid handoff response.");
                }
                return true;
            },
            exited,
            timeout,
            cancellationToken);
        // UntilAsync returns only after the check returned true, which required a non-null
        // response.
        return response!;
    }
}
