// Runs Core's jobs the way the shell does, against the API address on the command line: a word
// lookup through LookupApiOptions, LookupApiClient and LookupCoordinator, with a platform that
// "captures" a PNG file and prints what the overlay shows; the account, select translation,
// pronunciation and membership clients behind a SessionCoordinator; and the settings store.
// Usage: dotnet run --project examples/WordLookup -- <api base address> <png file> <x> <y>
//        ... -- <api base address> code <email> register|reset
//        ... -- <api base address> signup <email> <password> <code> [invitation code]
//        ... -- <api base address> reset <email> <code> <new password>
//        ... -- <api base address> login|membership <email> <password>
//        ... -- <api base address> select|pronounce <email> <password> <text>
//        ... -- settings <folder> [target language]
using System.Buffers.Binary;
using QuavoLio.Core.Auth;
using QuavoLio.Core.Lookup;
using QuavoLio.Core.Membership;
using QuavoLio.Core.Networking;
using QuavoLio.Core.SelectTranslate;
using QuavoLio.Core.Settings;
using QuavoLio.Lookup.Contracts;

// Loads with recovery and reports the recovery kind and any unreadable file that was kept. With a
// third argument it saves a copy with that target language and reads it back through LoadAsync to
// show what was stored.
if (args is ["settings", var folder, ..])
{
    var store = new JsonSettingsStore(folder);
    var loaded = await store.LoadWithRecoveryAsync(CancellationToken.None);
    Console.WriteLine($"Loaded ({loaded.RecoveryKind}): target language {loaded.Settings.TargetLanguage}" +
        (loaded.PreservedCorruptFile is { } corrupt ? $", unreadable file kept as {corrupt}" : string.Empty));
    if (args.Length > 2)
    {
        await store.SaveAsync(loaded.Settings with { TargetLanguage = args[2] }, CancellationToken.None);
        Console.WriteLine($"Saved: target language {(await store.LoadAsync(CancellationToken.None)).TargetLanguage}");
    }
    return 0;
}
// Account verbs are told apart from a lookup by the value after the verb: an e-mail address or
// other text is not an integer, whereas a lookup's x coordinate is. An e-mail written as a plain
// number therefore falls through to the lookup check.
if (args.Length >= 3 && !int.TryParse(args[2], out _))
{
    return await AccountAsync(new LookupApiOptions(new Uri(args[0].TrimEnd('/') + "/")), args[1], args[2..]);
}
// A lookup needs exactly four arguments, with integer x and y.
if (args.Length != 4 || !int.TryParse(args[2], out var x) || !int.TryParse(args[3], out var y))
{
    Console.Error.WriteLine("usage: see the top of examples/WordLookup/Program.cs");
    return 2;
}

var options = new LookupApiOptions(new Uri(args[0].TrimEnd('/') + "/"));
// The fixed ExampleToken stands where the shell's session would hand out tokens.
var client = new LookupApiClient(new HttpClient(), new ExampleToken(), options);
var platform = new FilePlatform(args[1], x, y);
await using var coordinator = new LookupCoordinator(platform, client);
await coordinator.StartAsync(new LookupTriggerContext(1, x, y, "auto", "zh-Hans", string.Empty, 96));
// Exits with 0 only if the coordinator's state reads Success once StartAsync has returned,
// otherwise 1.
return coordinator.State.Status == LookupStatus.Success ? 0 : 1;

// A single HttpClient serves every client. The SessionCoordinator keeps the refresh token in
// MemoryCredentials and, later in this method, hands out tokens to the other clients. The verbs
// code, signup and reset need no sign-in; every other verb signs in first with the first two
// values.
static async Task<int> AccountAsync(LookupApiOptions options, string verb, string[] values)
{
    var http = new HttpClient();
    var credentials = new MemoryCredentials();
    var session = new SessionCoordinator(new AuthApiClient(http, options), credentials);
    var none = CancellationToken.None;
    try
    {
        // The list patterns fix the value counts: code exactly two, signup three or more, reset
        // exactly three. A known verb with any other count falls through to the sign-in path;
        // "code a@b x y", for example, signs in as a@b with password x and then ends on the usage
        // message.
        switch (verb, values)
        {
            case ("code", [var email, var purpose]):
                var receipt = await session.SendEmailCodeAsync(email, purpose, "en", none);
                Console.WriteLine($"Code sent (see the API console); valid {receipt.ExpiresInSeconds} s, next in {receipt.CooldownSeconds} s");
                return 0;
            case ("signup", [var email, var password, var code, ..]):
                // Only a fourth value is used as the invitation code; any values after it are
                // ignored.
                await session.RegisterAsync(email, password, code, values.Length > 3 ? values[3] : null, none);
                Console.WriteLine($"Registered and signed in as {session.Session.User?.Email} ({session.Session.User?.Id})");
                return 0;
            case ("reset", [var email, var code, var password]):
                await session.ResetPasswordAsync(email, code, password, none);
                Console.WriteLine("Password changed");
                return 0;
        }
        // Fewer than two values leave no e-mail and password to sign in with.
        if (values.Length < 2)
        {
            Console.Error.WriteLine("usage: see the top of examples/WordLookup/Program.cs");
            return 2;
        }
        await session.LoginAsync(values[0], values[1], none);
        Console.WriteLine($"Signed in as {session.Session.User?.Email}");
        switch (verb, values)
        {
            case ("login", _):
                // The refresh token stored by the login is kept so that it can be tried again
                // after the forced refresh and the logout.
                var spent = credentials.RefreshToken!;
                await session.GetAccessTokenAsync(forceRefresh: true, none);
                // Prints True when the forced refresh stored a refresh token different from the
                // one spent.
                Console.WriteLine($"Refreshed: refresh token rotated ({spent != credentials.RefreshToken})");
                await session.LogoutAsync(none);
                try
                {
                    // A fresh AuthApiClient sends the spent token directly, bypassing the session,
                    // so the result shows whether the server still accepts it.
                    await new AuthApiClient(http, options).RefreshAsync(spent, none);
                    Console.WriteLine("Signed out; the spent refresh token was accepted");
                }
                catch (AuthException exception)
                {
                    Console.WriteLine($"Signed out; the spent refresh token is refused: {Describe(exception)}");
                }
                return 0;
            case ("membership", _):
                // The session serves as the IAccessTokenProvider, so requests carry the signed-in
                // account's token.
                var status = await new MembershipStatusApiClient(http, session, options).FetchStatusAsync(none);
                Console.WriteLine($"Plan {status.Plan.Code}: {status.Quota.Used} of {status.Quota.Limit} used, {status.Quota.Remaining} left until {status.Quota.ResetAt:u}");
                return 0;
            // Select needs exactly three values. Each event is printed through its ToString until
            // the terminal one. The empty secondary language is left out of the request body.
            case ("select", [_, _, var text]):
                await foreach (var evt in new SelectTranslateApiClient(http, session, options).StreamAsync(text, "zh-Hans", string.Empty, "en-US", none))
                {
                    Console.WriteLine(evt);
                }
                return 0;
            case ("pronounce", [_, _, var word]):
                var pronunciation = new PronunciationApiClient(http, session, options);
                // Asks for normal and then slow speed in en-GB. Only the normal line reports
                // whether its address passes EnglishPronunciationPolicy.CanReuseNormalUrl for
                // English.
                foreach (var speed in new[] { "normal", "slow" })
                {
                    var speech = await pronunciation.GetPronunciationAsync(word, "en-GB", speed, none);
                    Console.WriteLine($"{speech.PronunciationSpeed}: {speech.Phonetic} {speech.PronunciationUrl}" +
                        (speed == "normal" ? $" (reusable as the card's link: {EnglishPronunciationPolicy.CanReuseNormalUrl(speech.PronunciationUrl, word, "en", "en-GB")})" : string.Empty));
                }
                return 0;
        }
        Console.Error.WriteLine("usage: see the top of examples/WordLookup/Program.cs");
        return 2;
    }
    catch (Exception exception) when (exception is AuthException or LookupException or PronunciationException or MembershipStatusApiException or ArgumentException)
    {
        // Only the listed failure types are caught and printed as refusals with exit code 1; any
        // other exception propagates out of the program.
        Console.WriteLine($"Refused: {Describe(exception)}");
        return 1;
    }
}

// Each known exception type gives its own kind, with PronunciationException's taken from its
// Failure. Any other type gives its type name, so an ArgumentException prints as
// "ArgumentException: " followed by its message.
static string Describe(Exception exception)
{
    var kind = exception switch
    {
        AuthException auth => auth.Kind.ToString(),
        LookupException lookup => lookup.Kind.ToString(),
        PronunciationException pronunciation => pronunciation.Failure.Kind.ToString(),
        MembershipStatusApiException membership => membership.Kind.ToString(),
        _ => exception.GetType().Name
    };
    return $"{kind}: {exception.Message}";
}

/// <summary>The shell's signed-in session hands out a token; the example has a fixed one.</summary>
sealed class ExampleToken : IAccessTokenProvider
{
    /// <summary>
    /// forceRefresh is ignored, so a request repeated after a 401 gets the same string.
    /// </summary>
    public ValueTask<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken) =>
        ValueTask.FromResult("example-user-token");
}

/// <summary>
/// Each capture reads the whole file again and reports the x and y given at construction, whatever
/// the trigger context holds.
/// </summary>
sealed class FilePlatform(string path, int x, int y) : ILookupPlatform
{
    public async ValueTask<CaptureResult> CaptureAsync(LookupTriggerContext context, CancellationToken token)
    {
        var png = await File.ReadAllBytesAsync(path, token);
        // A PNG stores its width and height as big-endian integers at bytes 16 and 20, inside the
        // IHDR chunk that follows the 8-byte signature; a file shorter than 24 bytes makes AsSpan
        // throw.
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        return new CaptureResult(png, width, height, x, y, "gdi", 0, "srgb", 0, 0, 0);
    }

    public ValueTask ShowAsync(LookupPresentationState state, CancellationToken token)
    {
        var fields = state.Fields;
        // A failure whose kind is None counts as no failure, and the fields are printed instead.
        Console.WriteLine(state.Failure is { Kind: not PresentationFailureKind.None } failure
            ? $"{state.Status}: failure {failure.Kind} (retryable: {failure.Retryable})"
            : $"{state.Status}: {fields.Headword} | {fields.Meaning} | {fields.DetectedLanguageName}");
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync(CancellationToken token) => ValueTask.CompletedTask;
}

/// <summary>The shell keeps the refresh token in protected Windows storage; the example keeps it in memory.</summary>
sealed class MemoryCredentials : ICredentialStore
{
    /// <summary>
    /// The public getter lets the login check compare the token before and after a refresh; writing
    /// replaces the token and deleting sets it to null.
    /// </summary>
    public string? RefreshToken { get; private set; }
    public Task<string?> ReadRefreshTokenAsync(CancellationToken cancellationToken) => Task.FromResult(RefreshToken);
    public Task WriteRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken) { RefreshToken = refreshToken; return Task.CompletedTask; }
    public Task DeleteRefreshTokenAsync(CancellationToken cancellationToken) { RefreshToken = null; return Task.CompletedTask; }
}
