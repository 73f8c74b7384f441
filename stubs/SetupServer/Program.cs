// Stand-in for the setup server that SmartThrottleControllerSetup.exe talks to; the real one
// cannot be had here. It zips a folder in memory, signs the zip's SHA-256 hex with an Ed25519 key
// pair it makes for itself (it has no release key, so the program refuses its packages) and
// serves GET /api/setup/manifest and GET /files/setup.zip; anything else is 404.
// Arguments: [listen prefix, default http://127.0.0.1:5080/] [folder to publish, default ./package].
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var folder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "package");

using var zipStream = new MemoryStream();
ZipFile.CreateFromDirectory(folder, zipStream);
var zip = zipStream.ToArray();
var sha256 = Convert.ToHexStringLower(SHA256.HashData(zip));

var keyGen = new Ed25519KeyPairGenerator();
keyGen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
var signer = new Ed25519Signer();
signer.Init(true, keyGen.GenerateKeyPair().Private);
var message = Encoding.UTF8.GetBytes(sha256);
signer.BlockUpdate(message, 0, message.Length);
var signature = Convert.ToBase64String(signer.GenerateSignature());

var manifest = JsonSerializer.SerializeToUtf8Bytes(new
{
    version = 1,
    zip_filename = "setup.zip",
    zip_url = "/files/setup.zip",
    sha256,
    signature
});

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Setup server stand-in on {prefix}, publishing {folder} ({zip.Length} bytes zipped)");
Console.WriteLine(Encoding.UTF8.GetString(manifest));

while (true)
{
    var ctx = listener.GetContext();
    var path = ctx.Request.Url!.AbsolutePath;
    var (status, type, body) = (ctx.Request.HttpMethod, path) switch
    {
        ("GET", "/api/setup/manifest") => (200, "application/json", manifest),
        ("GET", "/files/setup.zip") => (200, "application/zip", zip),
        _ => (404, "text/plain", "Not found"u8.ToArray())
    };
    Console.WriteLine($"{ctx.Request.HttpMethod} {path} -> {status}");
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = type;
    ctx.Response.ContentLength64 = body.Length;
    ctx.Response.OutputStream.Write(body);
    ctx.Response.Close();
}
