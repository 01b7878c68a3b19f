// Stand-in for the product's API server, which is not part of this repository. It answers the
// routes that Core's clients call, on 127.0.0.1, with events computed from each request: it does
// no OCR and no translation. Usage: dotnet run --project stubs/ApiServer -- <port>
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 && int.TryParse(args[0], out var value) ? value : 5099;
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= 7)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { errorCode = "unauthorized", detail = "A bearer token is required." });
        return;
    }
    await next();
});

app.MapPost("/v1/lookup/stream", async (HttpContext context) =>
{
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

app.MapPost("/v1/input-translation/stream", async (HttpContext context) =>
{
    using var document = await JsonDocument.ParseAsync(context.Request.Body);
    var input = document.RootElement.GetProperty("inputText").GetString() ?? string.Empty;
    var target = document.RootElement.GetProperty("targetLang").GetString() ?? string.Empty;
    var language = new { code = "en", name = "English" };
    var translation = $"{target}: {new string(input.Reverse().ToArray())}";
    var word = !input.Trim().Contains(' ');
    var events = new List<(string, object)>
    {
        ("input_translation.classified", new { type = "input_translation.classified", seq = 1, selectionType = word ? "word_phrase" : "sentence" }),
    };
    if (word)
    {
        events.Add(("input_translation.field.delta", new { type = "input_translation.field.delta", seq = 2, field = "word.lookupText", delta = input.Trim() }));
        events.Add(("input_translation.language", new { type = "input_translation.language", seq = 3, language.code, language.name }));
        events.Add(("input_translation.field.delta", new { type = "input_translation.field.delta", seq = 4, field = "word.meaning", delta = translation }));
        events.Add(("input_translation.completed", new { type = "input_translation.completed", seq = 5, requestId = "input", outcome = "translated", selectionType = "word_phrase", language, word = new { lookupText = input.Trim(), meaning = translation }, translatorProvider = "stand-in" }));
    }
    else
    {
        events.Add(("input_translation.language", new { type = "input_translation.language", seq = 2, language.code, language.name }));
        events.Add(("input_translation.field.delta", new { type = "input_translation.field.delta", seq = 3, field = "sentence.translation", delta = translation }));
        events.Add(("input_translation.completed", new { type = "input_translation.completed", seq = 4, requestId = "input", outcome = "translated", selectionType = "sentence", language, sentence = new { translation }, translatorProvider = "stand-in" }));
    }
    await WriteEventsAsync(context, events);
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
