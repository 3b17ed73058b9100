// Stand-in for the Gardano licence/AI gateway, which is not available here.
// It answers the health check and refuses every licence, token, AI and trial call:
// a licence server stand-in always refuses, and the trial check stays in force.
// Run: dotnet run --project stubs/Gateway -- --urls http://127.0.0.1:5080

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/healthz", () => Results.Text("ok"));

// No licence is ever valid, so no token is ever issued or refreshed.
app.MapPost("/api/v1/auth/token", () =>
    Results.Json(new { error = "license_invalid" }, statusCode: StatusCodes.Status403Forbidden));
app.MapPost("/api/v1/auth/refresh", () =>
    Results.Json(new { error = "license_invalid" }, statusCode: StatusCodes.Status403Forbidden));

// The stand-in never issued a token, so any presented token is invalid.
app.MapPost("/api/v1/ai/lookup", () =>
    Results.Json(new { error = "invalid_token" }, statusCode: StatusCodes.Status401Unauthorized));

// The trial check stays in force: every trial is expired.
app.MapPost("/api/v1/trial/lookup", () =>
    Results.Json(new { error = "trial_expired" }, statusCode: StatusCodes.Status403Forbidden));

app.Run();
