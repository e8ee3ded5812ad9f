/*
 * Stand-in for the panorama sharing site: the two endpoints the upload calls. A GET of the CSRF
 * endpoint starts a session; a post with that session's cookie and token saves the panorama and a
 * text file of its fields in the folder named by the setting Uploads (default "uploads").
 * Start: dotnet run --project stubs/PanoramaShare -- --urls http://127.0.0.1:8765
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();
string uploads = app.Configuration["Uploads"] ?? "uploads";
ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

app.MapGet("/360/csrf_token.php", (HttpResponse response) => {
    string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    tokens[session] = token;
    response.Headers.SetCookie = "session=" + session + "; path=/; HttpOnly";
    return Results.Json(new { token });
});

app.MapPost("/360/upload.php", async (HttpRequest request) => {
    IFormCollection form = await request.ReadFormAsync();
    string session = request.Cookies["session"];
    if (session == null || !tokens.TryGetValue(session, out string token) || token != form["csrf_token"]) {
        return Results.Json(new { success = false, error = "Invalid session or CSRF token" }, statusCode: 403);
    }
    IFormFile file = form.Files["panorama"];
    if (file == null || file.Length == 0) {
        return Results.Json(new { success = false, error = "No panorama file received" });
    }
    string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    Directory.CreateDirectory(uploads);
    using (FileStream stream = File.Create(Path.Combine(uploads, id + ".png"))) {
        await file.CopyToAsync(stream);
    }
    string[] fields = { "title", "creator", "game", "category" };
    File.WriteAllLines(Path.Combine(uploads, id + ".txt"), fields.Select(field => field + ": " + form[field]));
    Console.WriteLine("Saved " + id + ".png (" + file.Length + " bytes): " + form["title"]);
    return Results.Json(new { success = true, id });
});

app.Run();
