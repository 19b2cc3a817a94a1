/*
 * Tests the ABE wrappers: a key holding both policy attributes decrypts, a key missing one makes
 * Decrypt throw ArgumentNullException, and keys and ciphertexts still work after being written to
 * JSON and read back. Each test builds fresh keys with Rabe.Init and disposes every handle it
 * owns.
 */
using System;
using System.Text;
using System.Text.Json;
using ABE;
using Xunit;

namespace RabeNativeLib.Tests;

public class RabeTests
{
    /// <summary>
    /// This policy needs both attributes, a and b, and each is written in double quotes inside the
    /// policy text.
    /// </summary>
    private const string Policy = "\"a\" and \"b\"";
    private static readonly byte[] Message = Encoding.UTF8.GetBytes("hello world");

    [Fact]
    public void KeyWithThePolicyAttributesDecrypts()
    {
        var keys = Rabe.Init();
        using var publicKey = keys.PublicKey;
        using var masterKey = keys.MasterKey;
        using var secretKey = masterKey.GenerateSecretKey(["a", "b"]);
        using var cipher = publicKey.Encrypt(Policy, Message);
        Assert.Equal(Message, secretKey.Decrypt(cipher));
    }

    [Fact]
    public void KeyMissingAnAttributeDoesNotDecrypt()
    {
        var keys = Rabe.Init();
        using var publicKey = keys.PublicKey;
        using var masterKey = keys.MasterKey;
        using var secretKey = masterKey.GenerateSecretKey(["a"]);
        using var cipher = publicKey.Encrypt(Policy, Message);
        // Decrypting with too few attributes shows up as an ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => secretKey.Decrypt(cipher));
    }

    [Fact]
    public void KeysAndCiphertextWorkAfterJson()
    {
        var keys = Rabe.Init();
        using var publicKey = ThroughJson(keys.PublicKey);
        using var masterKey = ThroughJson(keys.MasterKey);
        // These two have no using because ThroughJson disposes them after writing their JSON, so a
        // using would dispose them a second time.
        var secretKey = masterKey.GenerateSecretKey(["a", "b"]);
        var cipher = publicKey.Encrypt(Policy, Message);
        Assert.Equal(Message, secretKey.Decrypt(cipher));
        using var restoredKey = ThroughJson(secretKey);
        using var restoredCipher = ThroughJson(cipher);
        Assert.Equal(Message, restoredKey.Decrypt(restoredCipher));
    }

    /// <summary>Writes the value as JSON, disposes it, and gives back what the JSON reads as.</summary>
    private static T ThroughJson<T>(T value) where T : IDisposable
    {
        using (value)
        {
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
        }
    }
}
