/*
 * Wraps a native attribute-based encryption library behind opaque handles: Rabe.Init returns a
 * public and a master key, MasterKey.GenerateSecretKey issues a secret key for a set of
 * attributes, PublicKey.Encrypt produces a Cipher under a policy string, and SecretKey.Decrypt
 * turns a Cipher back into bytes. Each wrapper struct holds one native pointer, passes it to
 * extern functions in RabeNativeLib, and hands it to the matching free function in Dispose. The
 * JSON converters ask the native side for each object's JSON text and restore an object by passing
 * that text back for a new handle.
 */
using System;
using System.Runtime.InteropServices;
namespace ABE;

/// <summary>
/// Serializes a SecretKey as one JSON string whose content is the native library's own JSON for the
/// key, so that JSON appears escaped inside quotes rather than as a nested object.
/// </summary>
public class SecretKeyJsonConverter : System.Text.Json.Serialization.JsonConverter<SecretKey>
{
    public override SecretKey Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // The current token must be a JSON string, which is the shape Write produces.
        var json = reader.GetString()!;
        var handle = RabeNativeLib.RabeDeserializeSecretKey(json);
        return new SecretKey(handle);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, SecretKey value, System.Text.Json.JsonSerializerOptions options)
    {
        // The returned pointer is native memory; PtrToStringAnsi copies it into a managed string,
        // so the buffer can be freed after the write without losing the text.
        var json = RabeNativeLib.RabeSecKeyToJson(value.Handle);
        writer.WriteStringValue(Marshal.PtrToStringAnsi(json));
        // Releases the native JSON buffer; leaving this out leaks one native string per serialized
        // value.
        RabeNativeLib.RabeFreeJson(json);
    }
}
/// <summary>
/// Same string-wrapped JSON scheme as SecretKeyJsonConverter, using the public-key entry points.
/// </summary>
public class PublicKeyJsonConverter : System.Text.Json.Serialization.JsonConverter<PublicKey>
{
    public override PublicKey Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var json = reader.GetString()!;
        var handle = RabeNativeLib.RabeDeserializePubKey(json);
        return new PublicKey(handle);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, PublicKey value, System.Text.Json.JsonSerializerOptions options)
    {
        var json = RabeNativeLib.RabePubKeyToJson(value.Handle);
        writer.WriteStringValue(Marshal.PtrToStringAnsi(json));
        RabeNativeLib.RabeFreeJson(json);
    }
}

/// <summary>
/// Same string-wrapped JSON scheme, using the master-key entry points.
/// </summary>
public class MasterKeyJsonConverter : System.Text.Json.Serialization.JsonConverter<MasterKey>
{
    public override MasterKey Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var json = reader.GetString()!;
        var handle = RabeNativeLib.RabeDeserializeMasterKey(json);
        return new MasterKey(handle);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, MasterKey value, System.Text.Json.JsonSerializerOptions options)
    {
        var json = RabeNativeLib.RabeMasterKeyToJson(value.Handle);
        writer.WriteStringValue(Marshal.PtrToStringAnsi(json));
        RabeNativeLib.RabeFreeJson(json);
    }
}


/// <summary>
/// Same string-wrapped JSON scheme, using the ciphertext entry points.
/// </summary>
public class CipherJsonConverter : System.Text.Json.Serialization.JsonConverter<Cipher>
{
    public override Cipher Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var json = reader.GetString()!;
        var handle = RabeNativeLib.RabeDeserializeCipherText(json);
        return new Cipher(handle);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, Cipher value, System.Text.Json.JsonSerializerOptions options)
    {
        var json = RabeNativeLib.RabeCipherToJson(value.Handle);
        writer.WriteStringValue(Marshal.PtrToStringAnsi(json));
        RabeNativeLib.RabeFreeJson(json);
    }
}





[System.Text.Json.Serialization.JsonConverter(typeof(SecretKeyJsonConverter))]
public readonly partial struct SecretKey : IDisposable
{
    /// <summary>
    /// Pointer to the native secret key. Copies of this struct share the pointer, so after Dispose
    /// on one copy no copy may be decrypted with or disposed again.
    /// </summary>
    private readonly IntPtr _handle;

    public IntPtr Handle => _handle;

    public SecretKey(IntPtr handle)
    {
        _handle = handle;
    }

    public void Dispose() => RabeNativeLib.RabeFreeSecKey(_handle);

    public byte[] Decrypt(Cipher cipher)
    {
        var decryptResult = RabeNativeLib.RabeDecrypt(cipher.Handle, this._handle);
        // The native length is narrowed to int to size the managed array; for example a result
        // with len 16 gives a 16-byte array that Marshal.Copy fills from buffer.
        var result = new byte[(int)decryptResult.len.ToUInt32()];
        Marshal.Copy(decryptResult.buffer, result, 0, result.Length);

        // The whole DecryptResult struct is passed back to the library to release; reading
        // decryptResult.buffer after this call is not allowed.
        RabeNativeLib.RabeFreeDecryptResult(decryptResult);

        return result;
    }
}

[System.Text.Json.Serialization.JsonConverter(typeof(PublicKeyJsonConverter))]

public readonly partial struct PublicKey : IDisposable
{
    /// <summary>
    /// Pointer to the native public key, shared by every copy of this struct and freed by Dispose.
    /// </summary>
    private readonly IntPtr _handle;

    public IntPtr Handle => _handle;

    public PublicKey(IntPtr handle)
    {
        _handle = handle;
    }

    public void Dispose() => RabeNativeLib.RabeFreePubKey(_handle);

    public Cipher Encrypt(string policy, byte[] message)
    {
        // The byte count travels separately because the array reaches the native side only as a
        // pointer to its data; the returned Cipher wraps a new handle that the caller must
        // dispose.
        var cipherTextHandle = RabeNativeLib.RabeEncrypt(this._handle, policy, message, (nuint)message.Length);
        return new Cipher(cipherTextHandle);
    }
}

[System.Text.Json.Serialization.JsonConverter(typeof(MasterKeyJsonConverter))]
public readonly partial struct MasterKey : IDisposable
{
    private readonly IntPtr _handle;

    public IntPtr Handle => _handle;

    public MasterKey(IntPtr handle)
    {
        _handle = handle;
    }

    public void Dispose() => RabeNativeLib.RabeFreeMasterKey(_handle);

    public SecretKey GenerateSecretKey(string[] attrs)
    {
        // The count goes with the marshaled string array so the native side knows how many
        // attributes to read; the resulting SecretKey is a separate handle with its own Dispose.
        var attrLen = (nuint)attrs.Length;
        var secretKeyHandle = RabeNativeLib.RabeGenerateSecKey(this._handle, attrs, attrLen);
        return new SecretKey(secretKeyHandle);
    }

}

[System.Text.Json.Serialization.JsonConverter(typeof(CipherJsonConverter))]
public readonly partial struct Cipher : IDisposable
{
    private readonly IntPtr _handle;

    public IntPtr Handle => _handle;

    public Cipher(IntPtr handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Frees the native ciphertext; the Cipher must not be passed to Decrypt or serialized
    /// afterwards.
    /// </summary>
    public void Dispose() => RabeNativeLib.RabeFreeCipher(_handle);
}

public struct Rabe
{
    /// <summary>
    /// Calls native setup and wraps both returned pointers; the caller owns the two keys and must
    /// dispose each one.
    /// </summary>
    public static (PublicKey PublicKey, MasterKey MasterKey) Init()
    {
        var result = RabeNativeLib.RabeInit();
        var publicKey = new PublicKey(result.pubKey);
        var masterKey = new MasterKey(result.masterKey);

        return (publicKey, masterKey);
    }

}


/// <summary>
/// Returned by value from rabe_decrypt and passed back by value to be freed, so field order and
/// types must match the native struct; C# structs use sequential layout by default.
/// </summary>
public struct DecryptResult
{
    public IntPtr buffer;
    public nuint len;
}

/// <summary>
/// Layout mirror of the native init result; its two pointers become the handles of the keys built
/// in Rabe.Init.
/// </summary>
public struct InitKeyResult
{
    public IntPtr pubKey;
    public IntPtr masterKey;
}



/// <summary>
/// P/Invoke declarations; each IntPtr returned here is native memory that must go back to its
/// matching free function: JSON strings to RabeFreeJson, keys and ciphers to their type-specific
/// free.
/// </summary>
static class RabeNativeLib
{
    /// <summary>
    /// No extension is given; the runtime adds the platform's library suffix when probing.
    /// </summary>
    const string dylibName = "librabe_ffi";

    [DllImport(dylibName, EntryPoint = "rabe_init")]
    public static extern InitKeyResult RabeInit();

    [DllImport(dylibName, EntryPoint = "rabe_generate_sec_key")]
    public static extern IntPtr RabeGenerateSecKey(IntPtr masterKey, string[] attrs, nuint attrLen);

    [DllImport(dylibName, EntryPoint = "rabe_encrypt")]
    public static extern IntPtr RabeEncrypt(IntPtr pubKey, string policy, byte[] text, nuint messageLen);
    [DllImport(dylibName, EntryPoint = "rabe_decrypt")]
    public static extern DecryptResult RabeDecrypt(IntPtr cipher, IntPtr secKey);

    [DllImport(dylibName, EntryPoint = "rabe_master_key_to_json")]
    public static extern IntPtr RabeMasterKeyToJson(IntPtr masterKey);

    [DllImport(dylibName, EntryPoint = "rabe_sec_key_to_json")]
    public static extern IntPtr RabeSecKeyToJson(IntPtr secKey);
    [DllImport(dylibName, EntryPoint = "rabe_pub_key_to_json")]
    public static extern IntPtr RabePubKeyToJson(IntPtr pubKey);
    [DllImport(dylibName, EntryPoint = "rabe_cipher_to_json")]
    public static extern IntPtr RabeCipherToJson(IntPtr cipher);

    [DllImport(dylibName, EntryPoint = "rabe_free_json")]
    public static extern void RabeFreeJson(IntPtr json);


    [DllImport(dylibName, EntryPoint = "rabe_free_decrypt_result")]
    public static extern void RabeFreeDecryptResult(DecryptResult result);
    [DllImport(dylibName, EntryPoint = "rabe_free_init_result")]
    public static extern void RabeFreeInitResult(InitKeyResult result);

    [DllImport(dylibName, EntryPoint = "rabe_free_pub_key")]
    public static extern void RabeFreePubKey(IntPtr pubKey);
    [DllImport(dylibName, EntryPoint = "rabe_free_cipher")]
    public static extern void RabeFreeCipher(IntPtr cipher);
    [DllImport(dylibName, EntryPoint = "rabe_free_sec_key")]
    public static extern void RabeFreeSecKey(IntPtr secKey);
    [DllImport(dylibName, EntryPoint = "rabe_free_master_key")]
    public static extern void RabeFreeMasterKey(IntPtr masterKey);


    /// <summary>
    /// Each deserializer takes text produced by the matching ToJson call and returns a new native
    /// handle that the caller wraps and later disposes.
    /// </summary>
    [DllImport(dylibName, EntryPoint = "rabe_deserialize_pub_key")]
    public static extern IntPtr RabeDeserializePubKey(string json);

    [DllImport(dylibName, EntryPoint = "rabe_deserialize_master_key")]
    public static extern IntPtr RabeDeserializeMasterKey(string json);
    [DllImport(dylibName, EntryPoint = "rabe_deserialize_secret_key")]
    public static extern IntPtr RabeDeserializeSecretKey(string json);
    [DllImport(dylibName, EntryPoint = "rabe_deserialize_ciphertext")]
    public static extern IntPtr RabeDeserializeCipherText(string json);


}
