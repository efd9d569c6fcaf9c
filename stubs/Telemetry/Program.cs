// A stand-in for the telemetry center on this machine: it takes the drives that the service posts
// and answers how many it received and their serials.
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.MapPost("/api/index.php", async (HttpRequest request) => {
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    Console.WriteLine("Received: " + body);
    JsonObject drives;
    try {
        drives = JsonNode.Parse(body) as JsonObject;
    } catch (JsonException) {
        drives = null;
    }
    if (drives == null)
        return Results.BadRequest(new { error = "the body is not a JSON object of drives" });
    return Results.Json(new { received = drives.Count, serials = drives.Select(drive => (string)drive.Value["Serial"]).ToArray() });
});
app.Run();
