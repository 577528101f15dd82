// Заглушка сервера обновлений для этой машины (настоящий сервер недоступен).
// По HTTPS на 127.0.0.1 отдаёт манифест (version, downloadUrl, sha256, releaseNotes)
// и сам файл установщика; SHA-256 считается по этому файлу. Самоподписанный сертификат
// для 127.0.0.1 создаётся при запуске и записывается в PEM, чтобы клиент мог ему доверять
// (на Linux: SSL_CERT_FILE=<PEM>).
// Запуск: dotnet run --project stubs/UpdateServer -- <порт> <версия> <файл установщика> <сертификат.pem>
// Программу на неё направляет Config/update-channel.json:
// { "manifestUrl": "https://127.0.0.1:<порт>/manifest.json" }
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

if (args.Length < 4)
{
    Console.Error.WriteLine("Использование: UpdateServer <порт> <версия> <файл установщика> <сертификат.pem>");
    return 2;
}

var port = int.Parse(args[0]);
var version = args[1];
var installerPath = Path.GetFullPath(args[2]);
var certificatePath = Path.GetFullPath(args[3]);

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
File.WriteAllText(certificatePath, certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/manifest.json", () =>
{
    using var installer = File.OpenRead(installerPath);
    return Results.Json(new
    {
        version,
        downloadUrl = $"https://127.0.0.1:{port}/installer",
        sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(),
        releaseNotes = $"Версия {version}: установщик {Path.GetFileName(installerPath)}."
    });
});

app.MapGet("/installer", () => Results.File(installerPath, "application/octet-stream"));

app.Run();
return 0;
