// Stand-in for the teacher's server, which this repository doesn't hold: one session in memory,
// taken from the start arguments, with the calls the student client makes and the teacher's
// release and added sites. Start: TeacherServer <code> <name> <rule>... --urls <address>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TortaRia;

string[] session = args.TakeWhile(arg => !arg.StartsWith("--", StringComparison.Ordinal)).ToArray();
if (session.Length < 2 || session[0].Length != 6 || !session[0].All(char.IsAsciiDigit))
{
    Console.Error.WriteLine("Bruk: TeacherServer <sekssifret kode> <øktnavn> [https-adresse | app:word]... --urls http://127.0.0.1:5080");
    return 2;
}
string code = session[0], sessionName = session[1];
string[] rules = session[2..];
var students = new ConcurrentDictionary<string, Student>();
var gate = new object();
string submissions = Path.Combine(AppContext.BaseDirectory, "submissions");

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/join", (JoinRequest join) =>
{
    if (join.Code != code) return Results.NotFound();
    var student = new Student(Guid.NewGuid().ToString("N"), join.Name, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
    students[student.Id] = student;
    Console.WriteLine($"Elev med: {student.Name} ({student.Id})");
    return Results.Ok(new JoinReply(student.Id, student.Token, sessionName, rules));
});

app.MapPost("/api/students/{id}/pulse", (string id, HttpRequest request) =>
    Find(id, request) is { } student ? Results.Ok(new PulseReply(student.Released, rules)) : Results.Unauthorized());

app.MapPost("/api/students/{id}/submissions", async (string id, HttpRequest request) =>
{
    if (Find(id, request) is not { } student) return Results.Unauthorized();
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
    if (file is null || file.Length == 0) return Results.BadRequest(new { error = "Innleveringen mangler en fil." });
    string folder = Path.Combine(submissions, student.Id);
    Directory.CreateDirectory(folder);
    // Only the file's own name is kept, so a name with folders in it can't write elsewhere.
    string path = Path.Combine(folder, Path.GetFileName(file.FileName.Replace('\\', '/')));
    await using (var target = File.Create(path)) await file.CopyToAsync(target);
    Console.WriteLine($"Levert av {student.Name}: {path}");
    return Results.Ok();
});

app.MapPost("/api/students/{id}/release", (string id) =>
{
    if (!students.TryGetValue(id, out var student)) return Results.NotFound();
    student.Released = true;
    return Results.Ok();
});

app.MapPost("/api/sessions/{sessionCode}/sites", (string sessionCode, AddSitesRequest request) =>
{
    if (sessionCode != code) return Results.NotFound();
    var added = new List<string>();
    foreach (string site in request.Sites)
    {
        if (!NavigationPolicy.TryRule(site, out var rule)) return Results.BadRequest(new { error = "Ugyldig nettsted: " + site });
        added.Add(rule);
    }
    // The lock keeps two additions from losing each other's sites; the list is replaced whole, so
    // a pulse never reads a half-changed one.
    lock (gate) rules = rules.Union(added).ToArray();
    return Results.Ok(rules);
});

app.Run();
return 0;

Student? Find(string id, HttpRequest request) =>
    students.TryGetValue(id, out var student) && request.Headers["X-Student-Token"] == student.Token ? student : null;

sealed record Student(string Id, string Name, string Token)
{
    public volatile bool Released;
}
