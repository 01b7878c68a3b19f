// Runs one word lookup the way the shell does: LookupApiOptions, LookupApiClient and
// LookupCoordinator, with a platform that "captures" a PNG file and prints what the overlay shows.
// Usage: dotnet run --project examples/WordLookup -- <api base address> <png file> <x> <y>
using System.Buffers.Binary;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Networking;
using QuavoLio.Lookup.Contracts;

if (args.Length != 4 || !int.TryParse(args[2], out var x) || !int.TryParse(args[3], out var y))
{
    Console.Error.WriteLine("usage: WordLookup <api base address> <png file> <x> <y>");
    return 2;
}

var options = new LookupApiOptions(new Uri(args[0].TrimEnd('/') + "/"));
var client = new LookupApiClient(new HttpClient(), new ExampleToken(), options);
var platform = new FilePlatform(args[1], x, y);
await using var coordinator = new LookupCoordinator(platform, client);
await coordinator.StartAsync(new LookupTriggerContext(1, x, y, "auto", "zh-Hans", string.Empty, 96));
return coordinator.State.Status == LookupStatus.Success ? 0 : 1;

/// <summary>The shell's signed-in session hands out a token; the example has a fixed one.</summary>
sealed class ExampleToken : IAccessTokenProvider
{
    public ValueTask<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
        ValueTask.FromResult("example-user-token");
}

sealed class FilePlatform(string path, int x, int y) : ILookupPlatform
{
    public async ValueTask<CaptureResult> CaptureAsync(LookupTriggerContext context, CancellationToken token)
    {
        var png = await File.ReadAllBytesAsync(path, token);
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        return new CaptureResult(png, width, height, x, y, "gdi", 0, "srgb", 0, 0, 0);
    }

    public ValueTask ShowAsync(LookupPresentationState state, CancellationToken token)
    {
        var fields = state.Fields;
        Console.WriteLine(state.Failure is { Kind: not PresentationFailureKind.None } failure
            ? $"{state.Status}: failure {failure.Kind} (retryable: {failure.Retryable})"
            : $"{state.Status}: {fields.Headword} | {fields.Meaning} | {fields.DetectedLanguageName}");
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync(CancellationToken token) => ValueTask.CompletedTask;
}
