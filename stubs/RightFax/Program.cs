// Stand-in for the RightFax fax server's REST API (OpenText RightFax can't be had here).
// Only the calls that the RX Upload page makes. What it receives goes to the data folder named
// on its command line: attachments/<id>/<file>, and jobs/<id>/ with job.json and the job's attachments,
// which is the fax that it would send.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var dataDir = args.Length > 0 ? args[0] : "/tmp/rightfax/";
var attachmentsDir = Path.Combine(dataDir, "attachments");
var jobsDir = Path.Combine(dataDir, "jobs");
var pascalCase = new JsonSerializerOptions();
var app = WebApplication.Create(args.Skip(1).ToArray());

app.MapGet("/RightFax/API", (HttpRequest request) =>
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Basic ")) return Results.Unauthorized();
    var user = Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0];
    return Results.Json(new { Account = new { UserId = user }, User = new { DisplayName = user } }, pascalCase);
});

app.MapPost("/RightFax/API/Attachments", async (HttpRequest request, string? userID) =>
{
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.FirstOrDefault() : null;
    if (string.IsNullOrEmpty(userID) || file == null) return Results.BadRequest();
    var id = Guid.NewGuid().ToString("N");
    Directory.CreateDirectory(Path.Combine(attachmentsDir, id));
    using (var stream = File.Create(Path.Combine(attachmentsDir, id, Path.GetFileName(file.FileName))))
        await file.CopyToAsync(stream);
    return Results.Created($"{request.Scheme}://{request.Host}/RightFax/API/Attachments/{id}", null);
});

app.MapPost("/RightFax/api/sendjobs", async (HttpRequest request) =>
{
    var job = await JsonNode.ParseAsync(request.Body);
    var ids = job?["AttachmentUrls"]?.AsArray().Select(url => url?.ToString().Split('/').Last() ?? "").ToList() ?? [];
    if (job == null || ids.Any(id => id.Length == 0 || !Directory.Exists(Path.Combine(attachmentsDir, id))))
        return Results.BadRequest();
    var jobId = Guid.NewGuid().ToString("N");
    var jobDir = Directory.CreateDirectory(Path.Combine(jobsDir, jobId)).FullName;
    for (int i = 0; i < ids.Count; i++)
        foreach (var file in Directory.GetFiles(Path.Combine(attachmentsDir, ids[i])))
            File.Copy(file, Path.Combine(jobDir, $"{i + 1}_{Path.GetFileName(file)}"));
    await File.WriteAllTextAsync(Path.Combine(jobDir, "job.json"), job.ToJsonString());
    return Results.Json(new { Status = "Queued", CreateTime = DateTime.UtcNow }, pascalCase, statusCode: 201);
});

app.Run();
