// Stand-in of the agent panel for this project (the real panel can't be had): serves the agent page,
// the panel's JSON API of shared/API.md and plain stand-ins of its AI services. Every address it hands
// out is built from the request's own origin, so `--env local` points everything at this machine.
using PanelStub;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// Cada llamada a la API queda en la consola, con si trae la sesión del agente.
app.Use(async (ctx, next) =>
{
    var ruta = ctx.Request.Path;
    if (ruta.StartsWithSegments("/api") || ruta.StartsWithSegments("/v1"))
        Console.WriteLine($"[Panel] {ctx.Request.Method} {ruta} (Bearer: {(ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer ") ? "sí" : "no")})");
    await next();
});

app.MapGet("/Alsanex_agente.html", () => Results.Content(Pagina.Html, "text/html; charset=utf-8"));
app.MapPanel();
app.MapIa();
app.MapLorveRo();
app.MapTunel();
app.Run();
