using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace QuadaRo.AIAssistant.Utils
{
    /// <summary>
    /// Settings of the AI service and the signature of its requests: the Authorization token carries the
    /// session id and the time it was made, and the X-HMAC-Signature is the HMAC-SHA256, with the secret
    /// shared with the service, of the payload followed by the token.
    /// </summary>
    internal static class StringGenerator
    {
        public static string GetProperty(string name)
        {
            return ConfigurationManager.AppSettings[name] ?? string.Empty;
        }

        public static (string token, string signature) GenerateStrings(string payload, string sessionId)
        {
            string token = $"HMAC {sessionId}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            string signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(GetProperty("SharedSecret")), Encoding.UTF8.GetBytes(payload + token)));
            return (token, signature);
        }
    }
}
