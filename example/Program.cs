// Usage: dotnet run --project example -- POLICY MESSAGE ATTRIBUTE...
using System;
using System.Text;
using System.Text.Json;
using ABE;

// Creates a key pair, derives a secret key for the given attributes, encrypts the message under
// the policy, then prints the JSON ciphertext and its decryption.
var keys = Rabe.Init();
using var publicKey = keys.PublicKey;
using var masterKey = keys.MasterKey;
// Every argument after the policy and message becomes an attribute.
using var secretKey = masterKey.GenerateSecretKey(args[2..]);
using var cipher = publicKey.Encrypt(args[0], Encoding.UTF8.GetBytes(args[1]));
Console.WriteLine(JsonSerializer.Serialize(cipher));
Console.WriteLine(Encoding.UTF8.GetString(secretKey.Decrypt(cipher)));
