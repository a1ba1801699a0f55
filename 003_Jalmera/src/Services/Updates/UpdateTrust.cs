/*
 * Checks release signatures against one RSA public key embedded as base64 text, next to the fixed
 * HTTPS release channel address. Verify rebuilds the key on each call, so calls share no state.
 */
using System.Security.Cryptography;

namespace Jalmera.Services.Updates;

/// <summary>Closed trust constants for release verification.</summary>
public static class UpdateTrust
{
    /// <summary>Fixed public release channel (HTTPS object store).</summary>
    public static readonly Uri Channel = new("https://release-store.example/storage/v1/object/public/jalmera-updates/");

    /// <summary>
    /// Base64 of the key's modulus bytes; Verify converts it on every call.
    /// </summary>
    private const string Modulus = "xo8cP7rqo7/bhxt8qhAmTAZnLBdzW4hlncXgWFkdGQx8Wiju/xVvBxfDouEwjmzKoPU5pfexXVyDZd7PVHywySg73fjtPKjCIVsAts9s2ykvDYdAnChpk7hU0iZr6E+CZ8pxeJDzjZgJFHpxTqUk8UByA9geeNEGuaUHvdM9SxB0aCev2dDBx3CHx3+xd989wXnqe1URpqjHd+Q8pqtjMahNq73mSD4FMYtuQf5Wv2d8cxG5xTmfYhHBlApCOs4hq30m2y1XlT8v66IzmEk4l7eF7axGUFUKdkNCei+hZOq/tRe49MdivPhV0CA5/XjJNVns/kIcpwE4H8vnUPkmk0+G16NPpPoRh4vrvQQmscugQUamIZRIZth9JeD0MJOL/T4z7UUq7q8we3uFbCk3PlbDurymdhAkkWThpxMfJXJDUu7uld5iCubO64rhrgokF3o8683tMfQccAQvlNKge9EM/5M9JLfXkTJ2JUwloUnMbFbKNFvSXT29PJtQosw1";
    private const string Exponent = "AQAB";

    /// <summary>Verifies a compact payload+signature with the embedded key.</summary>
    public static bool Verify(byte[] payload, byte[] signature)
    {
        // Only public parameters are set, so this key can verify signatures but cannot sign.
        var rsa = RSA.Create(new RSAParameters
        {
            Modulus = Convert.FromBase64String(Modulus),
            Exponent = Convert.FromBase64String(Exponent),
        });
        try
        {
            // The signer must have used SHA-256 with PSS padding. A signature made with any other
            // hash or padding fails here.
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        finally
        {
            // Runs even when VerifyData throws, so the key is always released.
            rsa.Dispose();
        }
    }
}
