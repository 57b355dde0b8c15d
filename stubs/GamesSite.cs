using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorneTo.Stubs;

/// <summary>
/// Stand-in for the game site games.example, which can't be had here. It serves each GET path from
/// a folder laid out like the site, and answers POST /guest/session with a new guest ticket.
/// </summary>
public sealed class GamesSite(string folder) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        Uri uri = request.RequestUri!;
        if (request.Method == HttpMethod.Get)
        {
            string file = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            return File.Exists(file)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(await File.ReadAllBytesAsync(file, cancellation)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        }
        if (request.Method == HttpMethod.Post && uri.AbsolutePath == "/guest/session")
        {
            JsonElement session = await request.Content!.ReadFromJsonAsync<JsonElement>(cancellation);
            if (session.ValueKind != JsonValueKind.Object || !session.TryGetProperty("placeId", out _) ||
                !session.TryGetProperty("gender", out _) || !session.TryGetProperty("number", out _))
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            // A new ticket for each session: "GUEST_" plus 64 uppercase hex digits.
            string ticket = "GUEST_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { ticket }) };
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}
