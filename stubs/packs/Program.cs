// STAND-IN for the private download site https://packs.example (Network.Origin), which these
// machines lack. `publish` makes a signed release the way the publisher does; `serve` answers the
// launcher's downloads. signing-key.xml beside this file is the stand-in's own signing key: its
// public half is src/ManifestPublicKey.xml. A release build embeds the publisher's key instead.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length is 5 or 6 && args[0] == "publish") return Publish(args[1], args[2], args[3], args[4], args.Length == 6 ? args[5] : null);
if (args.Length == 3 && args[0] == "serve") { Serve(args[1], args[2]); return 0; }
Console.Error.WriteLine("usage: packs publish MODS SITE RELEASE-ID GAME-BUILD [EXTRA.json]\n       packs serve SITE PASSWORD");
return 2;

static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

// MODS is laid out as the game folder expects; the archive holds those files and pack-manifest.json.
static int Publish(string mods, string site, string releaseId, string gameBuild, string extra) {
    mods = Path.GetFullPath(mods);
    var files = new JsonArray();
    var archive = new MemoryStream();
    using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true)) {
        foreach (var path in Directory.GetFiles(mods, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)) {
            var name = Path.GetRelativePath(mods, path).Replace('\\', '/');
            var bytes = File.ReadAllBytes(path);
            files.Add(new JsonObject { ["path"] = name, ["size"] = bytes.Length, ["sha256"] = Sha256(bytes) });
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(bytes);
        }
        var embedded = new JsonObject { ["schema"] = 1, ["platform"] = "client", ["game_version"] = gameBuild, ["network_version"] = 1, ["files"] = files.DeepClone() };
        using var manifestEntry = zip.CreateEntry("pack-manifest.json").Open();
        manifestEntry.Write(Encoding.UTF8.GetBytes(embedded.ToJsonString()));
    }
    var packed = archive.ToArray();
    var digest = Sha256(packed);
    var given = extra == null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(extra))!.AsObject();
    var manifest = new JsonObject {
        ["schema"] = 1, ["releaseId"] = releaseId, ["compatibilityId"] = "ixnefen", ["minLauncherVersion"] = 4, ["gameBuildId"] = gameBuild,
        ["archive"] = new JsonObject { ["path"] = "/private/packs/" + digest + ".zip", ["size"] = packed.Length, ["sha256"] = digest },
        ["files"] = files, ["approvedConfig"] = given["approvedConfig"]?.DeepClone() ?? new JsonObject(), ["messages"] = given["messages"]?.DeepClone(),
    };
    var signed = Encoding.UTF8.GetBytes(manifest.ToJsonString());
    using var key = RSA.Create();
    key.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signing-key.xml")));
    var folder = Path.Combine(site, "private");
    Directory.CreateDirectory(Path.Combine(folder, "packs"));
    File.WriteAllBytes(Path.Combine(folder, "packs", digest + ".zip"), packed);
    File.WriteAllBytes(Path.Combine(folder, "latest.json"), signed);
    File.WriteAllBytes(Path.Combine(folder, "latest.json.sig"), key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    Console.WriteLine($"published {releaseId} for Valheim build {gameBuild}: {files.Count} files, archive {digest}");
    return 0;
}

// HTTPS GET on 127.0.0.1:443; every request needs "Authorization: Bearer PASSWORD".
static void Serve(string site, string password) {
    site = Path.GetFullPath(site) + Path.DirectorySeparatorChar;
    var builder = WebApplication.CreateSlimBuilder();
    var certificate = Certificate();
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
    var app = builder.Build();
    app.MapGet("/{**path}", (HttpContext context, string path) => {
        if (context.Request.Headers.Authorization != "Bearer " + password) return Results.StatusCode(401);
        var file = Path.GetFullPath(Path.Combine(site, path ?? ""));
        if (!file.StartsWith(site, StringComparison.Ordinal) || !File.Exists(file)) return Results.NotFound();
        return Results.Bytes(File.ReadAllBytes(file), "application/octet-stream");
    });
    app.Run();
}

// The site's own certificate for packs.example, made when missing; packs.example.crt is the part
// that stubs/start has Mono trust. Each one gets its own subject, so that it never takes the place
// of an earlier one in Mono's store, which files certificates by subject.
static X509Certificate2 Certificate() {
    var pfx = Path.Combine(AppContext.BaseDirectory, "packs.example.pfx");
    if (!File.Exists(pfx)) {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=packs.example, OU=stand-in " + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("packs.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "packs.example.crt"), made.ExportCertificatePem() + "\n");
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}
