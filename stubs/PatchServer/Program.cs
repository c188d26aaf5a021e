// Stand-in for the game's patch server: serves the rates and the client's files that the launcher reads.
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var clientDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.Configuration["ClientDir"] ?? "."));

app.MapGet("/api/server", () => new
{
    xpRate = app.Configuration.GetValue<int>("XpRate"),
    dropRate = app.Configuration.GetValue<int>("DropRate")
});

app.MapGet("/api/client/files", () => new
{
    files = Directory.EnumerateFiles(clientDir, "*", SearchOption.AllDirectories).Select(path =>
    {
        var name = Path.GetRelativePath(clientDir, path).Replace(Path.DirectorySeparatorChar, '/');
        using var stream = File.OpenRead(path);
        return new
        {
            name,
            hash = $"sha256:{Convert.ToHexStringLower(SHA256.HashData(stream))}",
            url = $"/files/{name}"
        };
    }).ToList()
});

app.MapGet("/files/{**name}", (string name) =>
{
    var path = Path.GetFullPath(Path.Combine(clientDir, name));
    return path.StartsWith(clientDir + Path.DirectorySeparatorChar) && File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
