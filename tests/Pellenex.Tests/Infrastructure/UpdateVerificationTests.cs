/*
 * Signed update notices are tested with an Ed25519 keypair made per test. A token is base64url
 * JSON, a dot, and a base64url signature over those exact JSON bytes. UpdateManifestVerifier must
 * return null for a signature from another key, a declared size over MaxSize or a shortened hash.
 * UpdateService is then run against an in-process HTTP handler that serves a valid notice but
 * altered installer bytes. It must find the update and accept the install request, then fail
 * processing with the expected message and leave no installer file behind.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Pellenex.Infrastructure.Licensing;
using Pellenex.Infrastructure.Updates;
using Xunit;

namespace Pellenex.Tests.Infrastructure;

/// <summary>Signed update notices: UpdateManifestVerifier and the download check in UpdateService, with a keypair made here.</summary>
public sealed class UpdateVerificationTests : IDisposable
{
    /// <summary>
    /// The verification instant; the token's expiry lies after it, so only the faults under test
    /// can cause a refusal.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("pellenex installer bytes");
    private readonly string _dir = Directory.CreateTempSubdirectory("pellenex-update").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// BouncyCastle's generator with a fresh random source, so every call gives an unrelated key.
    /// The signature case signs with one key and verifies with another.
    /// </summary>
    private static (Ed25519PrivateKeyParameters Private, Ed25519PublicKeyParameters Public) NewKey()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return ((Ed25519PrivateKeyParameters)pair.Private, (Ed25519PublicKeyParameters)pair.Public);
    }

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' signs are
    /// dropped.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The payload is serialized once, and those same bytes are both signed and encoded. The size
    /// and hash passed in therefore sit under the signature, and the downloaded file is judged
    /// against them.
    /// </summary>
    private static string Token(Ed25519PrivateKeyParameters key, long size, string sha)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1, product = "pellenex", expires = "2027-06-01T00:00:00Z", version = "1.2.0",
            file = "Pellenex-Kurulum-1.2.0.exe", size, sha256 = sha, notes = new[] { "Yenilikler" }, date = "2026-05-30",
        });
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(payload, 0, payload.Length);
        return B64Url(payload) + "." + B64Url(signer.GenerateSignature());
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the installer bytes, 64 characters long; the hash case keeps only
    /// the first 40.
    /// </summary>
    private static readonly string InstallerSha = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();

    [Theory]
    [InlineData("valid")]
    [InlineData("signature")]
    [InlineData("size")]
    [InlineData("hash")]
    public void A_notice_with_a_wrong_signature_size_or_hash_is_refused(string fault)
    {
        var (priv, pub) = NewKey();
        // Each fault changes exactly one thing: the signing key, a size one byte over MaxSize, or
        // a hash cut to 40 hex digits.
        var token = fault switch
        {
            "signature" => Token(NewKey().Private, Installer.Length, InstallerSha),
            "size" => Token(priv, UpdateManifestVerifier.MaxSize + 1, InstallerSha),
            "hash" => Token(priv, Installer.Length, InstallerSha[..40]),
            _ => Token(priv, Installer.Length, InstallerSha),
        };
        // The running version 1.1.0 is below the notice's 1.2.0, so the valid token yields a
        // manifest with the signed version, size and hash.
        var manifest = UpdateManifestVerifier.Verify(token, pub, "1.1.0", Now);
        if (fault != "valid") { Assert.Null(manifest); return; }
        Assert.Equal("1.2.0", manifest!.Version);
        Assert.Equal(Installer.Length, manifest.Size);
        Assert.Equal(InstallerSha, manifest.Sha256);
    }

    [Theory]
    [InlineData(true, "İndirme boyutu bildirimle uyuşmuyor.")]
    [InlineData(false, "İndirilen dosya doğrulanamadı (boyut/SHA-256); silindi.")]
    public async Task A_download_that_differs_from_the_signed_notice_is_refused_and_deleted(bool longer, string error)
    {
        var (priv, pub) = NewKey();
        // The longer body adds one byte, so only the size differs. The other body keeps the length
        // but flips the lowest bit of every byte, so only the SHA-256 differs, and each case
        // expects its own message.
        var body = longer ? [.. Installer, 0x20] : Installer.Select(b => (byte)(b ^ 1)).ToArray();
        var http = new HttpClient(new ServerStandIn(Token(priv, Installer.Length, InstallerSha), body));
        // The handler answers every request the client makes, so the configured server URL only
        // has to pass the options. AllowInsecureServer lets a plain HTTP URL through, and
        // HardenDirectory is off for the temporary folder.
        var service = new UpdateService(http, Options.Create(new UpdateOptions { Directory = _dir, HardenDirectory = false }),
            Options.Create(new LicenseOnlineOptions { ServerUrl = "http://127.0.0.1:9", AllowInsecureServer = true }),
            () => "1.1.0", null!, null!, pub, TimeProvider.System, NullLogger<UpdateService>.Instance);

        await service.CheckAsync(manual: true, CancellationToken.None);
        Assert.Equal(UpdateState.Available, service.Snapshot().State);
        // An install request is accepted only after the check has made the update Available. If it
        // is refused, the refusal text becomes the assertion message.
        Assert.True(service.RequestInstall("local", "now", null, out var refusal), refusal);
        // Processing downloads the file, compares it with the signed size and hash, and on a
        // mismatch sets Failed and removes the file.
        await service.ProcessAsync(CancellationToken.None);

        var snap = service.Snapshot();
        Assert.Equal(UpdateState.Failed, snap.State);
        Assert.Equal(error, snap.LastError);
        // The search includes subfolders, so no rejected installer may remain anywhere under the
        // update folder.
        Assert.Empty(Directory.GetFiles(_dir, "Pellenex-Kurulum-*", SearchOption.AllDirectories));
    }

    /// <summary>The update server for the test: the notice on the notice path, the given bytes on the file path.</summary>
    private sealed class ServerStandIn(string token, byte[] installer) : HttpMessageHandler
    {
        /// <summary>
        /// A path ending in .exe gets the given bytes. Every other request, including the notice
        /// check, gets the signed token wrapped in JSON.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsolutePath.EndsWith(".exe")
                    ? new ByteArrayContent(installer)
                    : new StringContent(JsonSerializer.Serialize(new { token })),
            });
    }
}
