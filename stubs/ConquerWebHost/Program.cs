// Stand-in for the RensaTia game server (ConquerWebHost), which is not part of this project and
// can't be had: it answers the launcher's health probe and serves a page saying it is the stand-in.
var builder = WebApplication.CreateBuilder(args);
// The launcher's local URL, unless ASP.NET Core's usual URL setting names another.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:8090/");

var app = builder.Build();
app.MapGet("/api/health", () => "MobileConquer stand-in server: ok");
app.MapGet("/", () => Results.Content(
    "<!DOCTYPE html><html><head><title>RensaTia</title></head>" +
    "<body><h1>RensaTia stand-in world</h1><p>This is the stand-in for the game server.</p></body></html>",
    "text/html"));
app.Run();
