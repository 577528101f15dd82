// Заглушка License Server для этой машины (настоящий сервер недоступен).
// Говорит тем же протоколом, что и LicenseApiClient, но всегда отказывает:
// каждая активация и каждое обновление отклоняются, токены не выдаются никогда.
// Запуск: dotnet run --project stubs/LicenseServer -- <порт>
// Программу на неё направляет Config/license-server.json: { "baseUrl": "http://127.0.0.1:<порт>" }

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapPost("/api/licenses/activate", (ActivationRequest request) => Results.Json(
    new
    {
        success = false,
        message = $"Ключ «{request.LicenseKey}» не найден на License Server. Активация отклонена.",
        errorCode = "LicenseNotFound"
    },
    statusCode: StatusCodes.Status403Forbidden));

app.MapPost("/api/licenses/refresh", () => Results.Json(
    new
    {
        success = false,
        message = "License Server не признаёт этот токен. Обновление отклонено.",
        errorCode = "TokenRejected"
    },
    statusCode: StatusCodes.Status403Forbidden));

app.Run();

internal sealed record ActivationRequest(string? LicenseKey, string? DeviceId);
