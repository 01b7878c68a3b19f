// Stand-in for the product's API server, which is not part of this repository. It answers the
// routes that Core's clients call, on 127.0.0.1, with answers computed from each request: it does
// no OCR, no translation and sends no e-mail (the e-mail codes are printed on its console).
// Accounts live in memory until it stops. Usage: dotnet run --project stubs/ApiServer -- <port>
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavoLio.Lookup.Contracts.Localization;

var port = args.Length > 0 && int.TryParse(args[0], out var value) ? value : 5099;
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
var gate = new object();
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var codes = new Dictionary<(string Email, string Purpose), (string Code, DateTimeOffset Expires)>();
var accessTokens = new Dictionary<string, Account>(StringComparer.Ordinal);
var refreshTokens = new Dictionary<string, Account>(StringComparer.Ordinal);

// Account routes need no token. Every other route needs a bearer token; one that this stand-in
// issued names its account, whose translations are counted, and any other (such as the example's
// fixed token) is still served where no account is needed.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v1/auth"))
    {
        await next();
        return;
    }
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { errorCode = "unauthorized", detail = "A bearer token is required." });
        return;
    }
    lock (gate)
    {
        context.Items["account"] = accessTokens.GetValueOrDefault(authorization[7..]);
    }
    await next();
});

app.MapPost("/v1/auth/email-code", (AuthBody body) =>
{
    var email = body.Email?.Trim() ?? string.Empty;
    if (!email.Contains('@') || body.Purpose is not ("register" or "reset"))
    {
        return Refuse(400, "invalid_request", "An e-mail address and a purpose (register or reset) are required.");
    }
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    lock (gate)
    {
        if (accounts.ContainsKey(email) != (body.Purpose == "reset"))
        {
            return Refuse(400, body.Purpose == "reset" ? "unknown_account" : "account_exists", "No code can be sent for this address.");
        }
        codes[(email.ToLowerInvariant(), body.Purpose)] = (code, DateTimeOffset.UtcNow.AddMinutes(10));
    }
    Console.WriteLine($"E-mail code for {email} ({body.Purpose}): {code}");
    return Results.Json(new { cooldownSeconds = 60, expiresInSeconds = 600 });
});

app.MapPost("/v1/auth/register", (AuthBody body) =>
{
    var email = body.Email?.Trim() ?? string.Empty;
    lock (gate)
    {
        if (RefuseCodeOrPassword(email, "register", body) is { } refusal)
        {
            return refusal;
        }
        var account = new Account($"u{RandomNumberGenerator.GetHexString(12, lowercase: true)}", email, body.Password!, DateTimeOffset.UtcNow);
        accounts[email] = account;
        return Issue(account);
    }
});

app.MapPost("/v1/auth/login", (AuthBody body) =>
{
    lock (gate)
    {
        return accounts.TryGetValue(body.Email?.Trim() ?? string.Empty, out var account) && account.Password == body.Password
            ? Issue(account)
            : Refuse(401, "invalid_credentials", "The e-mail address or password is wrong.");
    }
});

app.MapPost("/v1/auth/refresh", (AuthBody body) =>
{
    lock (gate)
    {
        // A refresh token works once: it is spent here and a new pair is issued.
        return refreshTokens.Remove(body.RefreshToken ?? string.Empty, out var account)
            ? Issue(account)
            : Refuse(401, "invalid_refresh_token", "The refresh token is not valid.");
    }
});

app.MapPost("/v1/auth/password-reset", (AuthBody body) =>
{
    lock (gate)
    {
        var email = body.Email?.Trim() ?? string.Empty;
        if (RefuseCodeOrPassword(email, "reset", body) is { } refusal)
        {
            return refusal;
        }
        accounts[email].Password = body.Password!;
        return Results.NoContent();
    }
});

app.MapPost("/v1/auth/logout", (AuthBody body) =>
{
    lock (gate)
    {
        refreshTokens.Remove(body.RefreshToken ?? string.Empty);
    }
    return Results.NoContent();
});

app.MapPost("/v1/lookup/stream", async (HttpContext context) =>
{
    CountTranslation(context);
    var form = await context.Request.ReadFormAsync();
    var image = form.Files["image"];
    using var bytes = new MemoryStream();
    if (image is not null) await image.CopyToAsync(bytes);
    var (width, height) = PngSize(bytes.ToArray());
    var x = int.Parse(form["hotspotX"].ToString());
    var y = int.Parse(form["hotspotY"].ToString());
    var source = form["sourceLang"].ToString() is { Length: > 0 } lang && lang != "auto" ? lang : "en";
    var target = form["targetLang"].ToString();
    var headword = $"word{x}x{y}";
    var meaning = $"{target}: {headword} in a {width}x{height} image of {bytes.Length} bytes";
    var events = new List<(string, object)>
    {
        ("field.delta", new { field = "entry.headword", delta = headword[..4], seq = 1 }),
        ("field.delta", new { field = "entry.headword", delta = headword[4..], seq = 2 }),
        ("language", new { name = $"Language {source}", code = source, seq = 3 }),
        ("field.delta", new { field = "entry.meaning", delta = meaning, seq = 4 }),
        ("completed", new
        {
            requestId = Convert.ToHexString(SHA256.HashData(bytes.ToArray()))[..12].ToLowerInvariant(),
            selectedUnit = new { text = headword, anchorText = headword, targetLang = target, boundingBox = new { x, y, width = 1, height = 1 }, confidence = 1.0 },
            entry = (object?)null,
            selectionReason = "pointer",
            error = (string?)null
        }),
        ("done", new { }),
    };
    await WriteEventsAsync(context, events);
});

app.MapPost("/v1/input-translation/stream", (HttpContext context) => TranslateAsync(context, "input_translation", "inputText"));
app.MapPost("/v1/select-translation/stream", (HttpContext context) => TranslateAsync(context, "select_translation", "selectedText"));

// The audio address names the speed, then, for English, neural/<voice>/<word>.mp3 as the client
// reads it (Amy for en-GB, Danielle for other English), and <language>/<word>.mp3 otherwise.
app.MapPost("/v1/pronunciation", async (HttpContext context) =>
{
    using var document = await JsonDocument.ParseAsync(context.Request.Body);
    var word = document.RootElement.GetProperty("lookupText").GetString()?.Trim() ?? string.Empty;
    var language = document.RootElement.GetProperty("pronunciationLang").GetString()?.Trim() ?? string.Empty;
    var speed = document.RootElement.GetProperty("pronunciationSpeed").GetString();
    if (word.Length == 0 || language.Length == 0 || speed is not ("normal" or "slow"))
    {
        return Refuse(400, "invalid_request", "A word, its language and a normal or slow speed are required.");
    }
    var folder = !language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? Uri.EscapeDataString(language)
        : language.Equals("en-GB", StringComparison.OrdinalIgnoreCase) ? "neural/Amy" : "neural/Danielle";
    var file = Uri.EscapeDataString(word.ToLowerInvariant()) + ".mp3";
    return Results.Json(new { lookupText = word, phonetic = $"/{word.ToLowerInvariant()}/", pronunciationUrl = $"http://127.0.0.1:{port}/audio/{speed}/{folder}/{file}", pronunciationSpeed = speed });
});

// Every account is on the Free plan: its use is the translations it asked for in the current
// 30-day period, counted from its account's creation.
app.MapGet("/v1/membership/status", (HttpContext context) =>
{
    if (context.Items["account"] is not Account account)
    {
        return Refuse(401, "unauthorized", "Sign in to read the membership status.");
    }
    var now = DateTimeOffset.UtcNow;
    var period = TimeSpan.FromDays(30);
    var periodStart = account.Created + period * Math.Floor((now - account.Created) / period);
    int used;
    lock (gate)
    {
        used = account.Translations.Count(time => time >= periodStart);
    }
    var limit = MembershipPolicy.FreeQuotaLimit;
    return Results.Json(new
    {
        plan = new { code = "free" },
        quota = new { mode = "metered", used, limit, remaining = Math.Max(limit - used, 0), periodStart, resetAt = periodStart + period },
        entitlement = new { proExpiresAt = (DateTimeOffset?)null, seedGrantedAt = (DateTimeOffset?)null },
        serverTime = now
    });
});

app.MapPost("/v1/referrals/code", (HttpContext context) =>
{
    var token = context.Request.Headers.Authorization.ToString()[7..];
    var code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..8];
    return Results.Json(new
    {
        invitationCode = code,
        invitationUrls = new { zh = $"http://127.0.0.1:{port}/zh/invite/{code}", en = $"http://127.0.0.1:{port}/en/invite/{code}" },
        rewardDays = 7,
        rewardDaysByTier = new Dictionary<string, int> { ["pro"] = 7 }
    });
});

app.Run();

// Word or sentence by whether the text has a space; the "translation" is the target language and
// the text reversed.
async Task TranslateAsync(HttpContext context, string prefix, string textField)
{
    CountTranslation(context);
    using var document = await JsonDocument.ParseAsync(context.Request.Body);
    var input = document.RootElement.GetProperty(textField).GetString() ?? string.Empty;
    var target = document.RootElement.GetProperty("targetLang").GetString() ?? string.Empty;
    var language = new { code = "en", name = "English" };
    var translation = $"{target}: {new string(input.Reverse().ToArray())}";
    var word = !input.Trim().Contains(' ');
    var requestId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)))[..12].ToLowerInvariant();
    var events = new List<(string, object)>
    {
        ($"{prefix}.classified", new { type = $"{prefix}.classified", seq = 1, selectionType = word ? "word_phrase" : "sentence" }),
    };
    if (word)
    {
        events.Add(($"{prefix}.field.delta", new { type = $"{prefix}.field.delta", seq = 2, field = "word.lookupText", delta = input.Trim() }));
        events.Add(($"{prefix}.language", new { type = $"{prefix}.language", seq = 3, language.code, language.name }));
        events.Add(($"{prefix}.field.delta", new { type = $"{prefix}.field.delta", seq = 4, field = "word.meaning", delta = translation }));
        events.Add(($"{prefix}.completed", new { type = $"{prefix}.completed", seq = 5, requestId, outcome = "translated", selectionType = "word_phrase", language, word = new { lookupText = input.Trim(), meaning = translation }, translatorProvider = "stand-in" }));
    }
    else
    {
        events.Add(($"{prefix}.language", new { type = $"{prefix}.language", seq = 2, language.code, language.name }));
        events.Add(($"{prefix}.field.delta", new { type = $"{prefix}.field.delta", seq = 3, field = "sentence.translation", delta = translation }));
        events.Add(($"{prefix}.completed", new { type = $"{prefix}.completed", seq = 4, requestId, outcome = "translated", selectionType = "sentence", language, sentence = new { translation }, translatorProvider = "stand-in" }));
    }
    await WriteEventsAsync(context, events);
}

void CountTranslation(HttpContext context)
{
    if (context.Items["account"] is Account account)
    {
        lock (gate) account.Translations.Add(DateTimeOffset.UtcNow);
    }
}

// The e-mail code is spent by any attempt; the password must have 8 to 128 characters.
IResult? RefuseCodeOrPassword(string email, string purpose, AuthBody body) =>
    !(codes.Remove((email.ToLowerInvariant(), purpose), out var sent) && sent.Code == body.Code?.Trim() && sent.Expires > DateTimeOffset.UtcNow)
        ? Refuse(400, "invalid_code", "The e-mail code is wrong or has expired.")
        : body.Password is not { Length: >= 8 and <= 128 }
            ? Refuse(400, "weak_password", "The password must have 8 to 128 characters.")
            : null;

IResult Issue(Account account)
{
    var accessToken = "at_" + RandomNumberGenerator.GetHexString(32, lowercase: true);
    var refreshToken = "rt_" + RandomNumberGenerator.GetHexString(32, lowercase: true);
    accessTokens[accessToken] = account;
    refreshTokens[refreshToken] = account;
    return Results.Json(new { accessToken, refreshToken, user = new { id = account.Id, email = account.Email } });
}

static IResult Refuse(int status, string code, string detail) =>
    Results.Json(new { errorCode = code, detail }, statusCode: status);


static async Task WriteEventsAsync(HttpContext context, IEnumerable<(string Name, object Data)> events)
{
    context.Response.ContentType = "text/event-stream";
    foreach (var (name, data) in events)
    {
        await context.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n");
        await context.Response.Body.FlushAsync();
    }
}

static (int Width, int Height) PngSize(byte[] png) => png.Length >= 24
    ? (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4)))
    : (0, 0);


sealed record AuthBody(string? Email, string? Password, string? Code, string? Purpose, string? RefreshToken);

sealed class Account(string id, string email, string password, DateTimeOffset created)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public string Password { get; set; } = password;
    public DateTimeOffset Created { get; } = created;
    public List<DateTimeOffset> Translations { get; } = [];
}
