// Stand-in for the QuadaRo AI service and the host of its FAQ file, which can't be had here. It listens on this
// machine only, at the addresses of the AI Assistant's App.config, and checks requests with its shared secret:
//   POST .../invoke-help  the question; answers {"body": "<JSON of message, session_id, message_id>"}
//   POST .../feedback     {session_id, message_id, thumbed_up}; recorded in <folder>/feedback.jsonl
//   HEAD/GET of a file    from <folder>, with its Last-Modified time (the FAQ file, e.g. Ws.en-US.json)
// A request whose Authorization token and X-HMAC-Signature don't match gets 401.
// Usage: dotnet run --project stubs/AIService -- <the assistant's App.config> <folder>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

var settings = XDocument.Load(args[0]).Descendants("add").ToDictionary(add => (string)add.Attribute("key")!, add => (string)add.Attribute("value")!);
byte[] secret = Encoding.UTF8.GetBytes(settings["SharedSecret"]);
string folder = args[1];

var listener = new HttpListener();
foreach (string address in new[] { settings["Url"], settings["FaqCachePath"] }.Select(url => $"http://localhost:{new Uri(url).Port}/").Distinct())
    listener.Prefixes.Add(address);
listener.Start();
Console.WriteLine($"Listening on {string.Join(", ", listener.Prefixes)}, files from {folder}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerRequest request = context.Request;
    using HttpListenerResponse response = context.Response;
    string path = request.Url!.AbsolutePath;
    Console.WriteLine($"{request.HttpMethod} {path}");

    if (request.HttpMethod is "GET" or "HEAD")
    {
        string file = Path.Combine(folder, Path.GetFileName(path));
        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            continue;
        }
        response.Headers[HttpResponseHeader.LastModified] = File.GetLastWriteTimeUtc(file).ToString("R");
        byte[] content = File.ReadAllBytes(file);
        response.ContentLength64 = content.Length;
        if (request.HttpMethod == "GET")
            response.OutputStream.Write(content);
        continue;
    }

    string payload = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    string token = request.Headers["Authorization"] ?? "";
    string signature = Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(payload + token)));
    if (!token.StartsWith("HMAC ") || !string.Equals(signature, request.Headers["X-HMAC-Signature"], StringComparison.OrdinalIgnoreCase))
    {
        response.StatusCode = 401;
        continue;
    }
    string sessionId = token["HMAC ".Length..].Split(':')[0];

    string answer;
    if (path.EndsWith("/invoke-help"))
    {
        string message = $"You asked: \"{payload}\". The QuadaRo help has more on it: https://help.example/search?q={Uri.EscapeDataString(payload)}";
        answer = JsonSerializer.Serialize(new { body = JsonSerializer.Serialize(new { message, session_id = sessionId, message_id = Guid.NewGuid().ToString() }) });
    }
    else if (path.EndsWith("/feedback"))
    {
        File.AppendAllText(Path.Combine(folder, "feedback.jsonl"), payload + Environment.NewLine);
        answer = "{}";
    }
    else
    {
        response.StatusCode = 404;
        continue;
    }
    byte[] body = Encoding.UTF8.GetBytes(answer);
    response.ContentType = "application/json";
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
}
