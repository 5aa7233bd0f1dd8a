// Stand-in for the Tornetro web portal (its log-in and its API), serving a data folder.
// Settings from the command line: --urls, --DataFolder, --Username, --Password.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataFolder = app.Configuration["DataFolder"] ?? "data";
var tokens = new ConcurrentDictionary<string, bool>();

app.MapPost("/login", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    if (form["username"] != app.Configuration["Username"] || form["password"] != app.Configuration["Password"])
    {
        return Results.Unauthorized();
    }
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    context.Response.Cookies.Append("kk", token);
    return Results.Ok();
});

var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
    tokens.ContainsKey(context.HttpContext.Request.Cookies["kk"] ?? "") ? await next(context) : Results.Unauthorized());

// The portal sends its lists gzip-compressed, without a Content-Encoding header.
IResult Gzip(byte[] json)
{
    var buffer = new MemoryStream();
    using (var gzip = new GZipStream(buffer, CompressionMode.Compress))
    {
        gzip.Write(json);
    }
    return Results.Bytes(buffer.ToArray(), "application/gzip");
}

string[] EopFiles() => Directory.GetFiles(Path.Combine(dataFolder, "eop")).OrderBy(f => f, StringComparer.Ordinal).ToArray();

api.MapPost("/GetBillingSampleList", () => Gzip(File.ReadAllBytes(Path.Combine(dataFolder, "billing-samples.json"))));

api.MapPost("/GetEopList", () =>
    Gzip(JsonSerializer.SerializeToUtf8Bytes(EopFiles().Select((f, i) => new { DocumentID = i + 1, FileName = Path.GetFileName(f) }))));

api.MapGet("/GetEopDoc/{id:int}", (int id) =>
{
    string[] files = EopFiles();
    return id >= 1 && id <= files.Length ? Results.Bytes(File.ReadAllBytes(files[id - 1])) : Results.NotFound();
});

api.MapPost("/UpdateInsuranceCompany", async (HttpRequest request) =>
{
    using (var output = File.Create(Path.Combine(dataFolder, "insurance-companies.json")))
    {
        await request.Body.CopyToAsync(output);
    }
    return Results.Ok();
});

app.Run();
