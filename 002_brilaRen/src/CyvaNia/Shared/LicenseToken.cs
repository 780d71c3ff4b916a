using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyvaNia.Shared;

/// <summary>
/// Claims embedded in a license token. A license is a JSON payload plus an RSA-SHA256
/// signature over those exact bytes.
/// </summary>
public class TokenPayload
{
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string Hwid { get; set; } = "";   // empty = not device-bound
    public string Tier { get; set; } = "";
    public int V { get; set; } = 1;           // payload format version
}

/// <summary>
/// Verification half of the license scheme. Only the public key is embedded here.
/// </summary>
public static class LicenseTokenVerifier
{
    /// <summary>
    /// Only the public key is held here, so this class can check tokens but never sign them.
    /// </summary>
    const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAp/m+FlyBmcm6P1wXDDCfqwJScRdKqKR5\n" +
        "gcknzKM9axbFU8imWf0S7Jb2+x2BksAJLmm9hIagBiK4YN2ObjjNCVCL5SROqb0jEKhNgDPbnnFZ\n" +
        "V9WamqpBe9JB+XdXo0A1hR8ws2KOiyDraVlucSnagFX26yy/pL/AQXQ0psVmNcebJVrH5EAWgRB8\n" +
        "oatInHOnJZiCwdiPWW5deReYiVWu2mc3Kv/JftuYVotKCVr1hMzF8KBlSKq8Je4Dfu8meP8WzWws\n" +
        "k788CkLDXUetkpjRYuGN63btAt1wlqc6FCHEag+rDp142h8431yZ4hke9M7gnZnSaVBFnNl3R3MQ\n" +
        "ZAEfwQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Verifies signature; returns payload or null if invalid (does NOT check expiry).</summary>
    public static TokenPayload? TryVerifyAndParse(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            // Token format is base64url(payload).base64url(signature); any other number of dots is
            // rejected.
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            var payloadBytes = FromBase64Url(parts[0]);
            var sig = FromBase64Url(parts[1]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // The signature is checked against the raw decoded bytes before any JSON parsing, so
            // re-encoding the payload would break it.
            if (!rsa.VerifyData(payloadBytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            // Expiry and Hwid are not checked here; the caller must check them.
            return JsonSerializer.Deserialize<TokenPayload>(payloadBytes);
        }
        catch
        {
            // Bad base64, a bad key or bad JSON all give null instead of an exception.
            return null;
        }
    }

    static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4: a 10-character string gets 2 '=' characters.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        return Convert.FromBase64String(b64);
    }
}
