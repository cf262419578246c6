using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public static class SignedJson
    {
        /// <summary>
        /// The text must be exactly one JSON object. Duplicate property names are refused and
        /// date-like strings stay strings. Malformed text raises a JsonException.
        /// </summary>
        public static JObject Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                if (reader.Read())
                {
                    throw new JsonReaderException("Unexpected content after the JSON object");
                }
                return value;
            }
        }

        /// <summary>
        /// Reads {"payload": base64 of UTF-8 JSON, "signature": base64 RSA PKCS#1 v1.5 SHA-256
        /// signature of those bytes}. The signature is checked with the public key (.NET XML form)
        /// before the payload is parsed.
        /// </summary>
        public static JObject Read(string signed, string keyXml)
        {
            var envelope = Parse(signed);
            byte[] payload, signature;
            try
            {
                payload = Convert.FromBase64String(Rules.Text(envelope["payload"]));
                signature = Convert.FromBase64String(Rules.Text(envelope["signature"]));
            }
            catch (FormatException)
            {
                throw new InvalidDataException("Invalid signed document");
            }
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(keyXml);
                if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new InvalidDataException("Invalid signature");
                }
            }
            return Parse(new UTF8Encoding(false, true).GetString(payload));
        }
    }
}
