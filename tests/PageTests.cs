/*
 * End-to-end tests that drive the upload page over HTTP and then inspect what it left on disk:
 * saved uploads under the configured BaseDir and fax jobs under /tmp/rightfax/jobs. Site is a
 * class fixture, so start.sh runs once for every test in PageTests. Each test calls Open first,
 * and Post copies that page's hidden WebForms fields into the next postback. Expected texts and
 * limits are read from Web.config and the resx files. One test stops and restarts the fax server
 * process, which the other tests need.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

/// <summary>The page as start.sh serves it, with the RightFax stand-in, for the length of the tests.</summary>
public sealed class Site : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder; start.sh and src/RxUpload are looked up under
    /// it.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public const string Url = "http://127.0.0.1:8080/upld_default.aspx";
    readonly List<Process> started = new();
    /// <summary>
    /// Command line of the stopped fax process, used to relaunch it the same way; calling
    /// StartRightFax before StopRightFax throws on this empty array.
    /// </summary>
    string[] rightFax = [];

    public Site()
    {
        started.Add(Process.Start("bash", Path.Combine(Root, "start.sh")));
        // start.sh is not awaited, so readiness is judged by polling the page until it answers
        // 200.
        WaitFor(Url, HttpStatusCode.OK);
    }

    /// <summary>
    /// Polls once a second for up to three minutes. Connection failures surface from .Result as
    /// AggregateException and count as not up yet, as does any other status; on timeout it throws
    /// TimeoutException naming the URL.
    /// </summary>
    static void WaitFor(string url, HttpStatusCode status)
    {
        using var http = new HttpClient();
        for (var until = DateTime.Now.AddMinutes(3); DateTime.Now < until; Thread.Sleep(1000))
            try { if (http.GetAsync(url).Result.StatusCode == status) return; } catch (AggregateException) { }
        throw new TimeoutException(url);
    }

    /// <summary>Stops the RightFax stand-in, as a fax server that is down.</summary>
    public void StopRightFax()
    {
        // Linux only: scans each dotnet process's /proc cmdline for RightFax.dll; First throws if
        // none matches.
        var standIn = Process.GetProcessesByName("dotnet")
            .First(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Contains("RightFax.dll"));
        // cmdline holds NUL-separated arguments ending in a NUL, so "a\0b\0" becomes ["a","b"]
        // rather than ["a","b",""].
        rightFax = File.ReadAllText($"/proc/{standIn.Id}/cmdline").TrimEnd('\0').Split('\0');
        standIn.Kill();
        // Waiting for exit ensures the next send cannot still reach the server.
        standIn.WaitForExit();
    }

    public void StartRightFax()
    {
        var info = new ProcessStartInfo(rightFax[0], rightFax[1..]) { WorkingDirectory = Root };
        started.Add(Process.Start(info)!);
        // The API root answers 401 without Basic auth, so that status shows the server is
        // listening on 8081 again.
        WaitFor("http://localhost:8081/RightFax/API", HttpStatusCode.Unauthorized);
    }

    /// <summary>
    /// Kill(true) takes each whole tree, including servers spawned by start.sh and any relaunched
    /// fax process.
    /// </summary>
    public void Dispose() => started.ForEach(p => p.Kill(true));
}

public class PageTests : IClassFixture<Site>
{
    const string Field = "ctl00$Main$";
    static readonly string App = Path.Combine(Site.Root, "src/RxUpload");
    static readonly string Jobs = "/tmp/rightfax/jobs";
    readonly Site site;
    readonly HttpClient http = new();
    /// <summary>
    /// Last HTML received; Post reads its hidden fields from here.
    /// </summary>
    string page = "";

    public PageTests(Site site) => this.site = site;

    /// <summary>
    /// First throws if Web.config has no add element with that key.
    /// </summary>
    static string Setting(string key) => XDocument.Load(Path.Combine(App, "Web.config")).Descendants("add")
        .First(e => (string?)e.Attribute("key") == key).Attribute("value")!.Value;

    /// <summary>
    /// An empty culture selects LocalizedText.resx, while ".es" selects LocalizedText.es.resx.
    /// </summary>
    static string Text(string key, string culture = "") =>
        XDocument.Load(Path.Combine(App, $"App_GlobalResources/LocalizedText{culture}.resx")).Descendants("data")
            .First(e => (string?)e.Attribute("name") == key).Element("value")!.Value;

    static int JobCount() => Directory.Exists(Jobs) ? Directory.GetDirectories(Jobs).Length : 0;

    /// <summary>
    /// Finds the job holding the tracking log, copied as "&lt;n&gt;_&lt;refNo&gt;.txt"; Single
    /// throws unless exactly one job matches.
    /// </summary>
    static string JobOf(string refNo) => Directory.GetDirectories(Jobs)
        .Single(d => Directory.GetFiles(d, $"*_{refNo}.txt").Length == 1);

    /// <summary>
    /// Digits of the confirmation's lead paragraph; empty when no confirmation is shown.
    /// </summary>
    static string RefNo(string html) => Regex.Match(html, "<p class='lead text-center'>(\\d+)</p>").Groups[1].Value;

    string Open() => page = http.GetStringAsync(Site.Url).Result;

    /// <summary>Posts the form back as a browser does: its hidden fields, then the given fields and files.</summary>
    string Post(Dictionary<string, string> fields, params (string Name, byte[] Bytes)[] files)
    {
        // Hidden __ fields such as view state, matched only in name, id, value attribute order and
        // HTML-decoded as a browser would send them.
        var values = Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Given fields override hidden ones, e.g. __EVENTTARGET for the language postback.
        foreach (var field in fields) values[field.Key] = field.Value;
        var form = new MultipartFormDataContent();
        foreach (var value in values) form.Add(new StringContent(value.Value), value.Key);
        foreach (var file in files) form.Add(new ByteArrayContent(file.Bytes), Field + "oFile", file.Name);
        // Like a browser pressing Send with no file chosen, an empty file part is sent; other
        // postbacks carry none.
        if (files.Length == 0 && fields.ContainsKey(Field + "btnUpload"))
        {
            var none = new ByteArrayContent([]);
            // Name and FileName carry their own quotes, giving name="ctl00$Main$oFile";
            // filename="".
            none.Headers.ContentDisposition = new("form-data") { Name = $"\"{Field}oFile\"", FileName = "\"\"" };
            form.Add(none);
        }
        // Keeping the response lets the next Post carry its new view state.
        return page = http.PostAsync(Site.Url, form).Result.Content.ReadAsStringAsync().Result;
    }

    string Send(string email, string message, params (string Name, byte[] Bytes)[] files) => Post(new()
    {
        ["ctl00$lstLocal"] = "en-US", [Field + "FromEmail"] = email, [Field + "oMsg"] = message, [Field + "btnUpload"] = "Send"
    }, files);

    [Fact]
    public void OpeningThePageShowsTheFormWithMaxFiles()
    {
        var html = Open();
        Assert.Contains(string.Format(Text("Step1Desc"), Setting("MaxFiles")), html);
        Assert.Contains("_btnUpload", html);
        Assert.DoesNotContain("_divError", html);
        Assert.DoesNotContain("_divConfirm", html);
    }

    [Fact]
    public void ChoosingSpanishShowsTheSpanishTexts()
    {
        Open();
        // Targeting the dropdown in __EVENTTARGET makes this a language-change postback, not a
        // button press.
        var html = Post(new() { ["__EVENTTARGET"] = "ctl00$lstLocal", ["ctl00$lstLocal"] = "es-US" });
        Assert.Contains(string.Format(Text("Step1Desc", ".es"), Setting("MaxFiles")), html);
        Assert.Contains($"value=\"{Text("btnUpload", ".es")}\"", html);
    }

    [Fact]
    public void SendingFilesWithEmailAndMessageSendsOneFaxJob()
    {
        // Random 16-byte contents, so byte comparisons can only match these uploads.
        byte[] pdf = Guid.NewGuid().ToByteArray(), png = Guid.NewGuid().ToByteArray();
        Open();
        var refNo = RefNo(Send("patient@example.com", "Refill please", ("rx.pdf", pdf), ("rx.PNG", png)));
        Assert.NotEmpty(refNo);

        // Saved names end in _<index><ext>, so ordering puts the _0.done receipt first, then
        // uploads in sent order with lower-cased extensions: rx.PNG becomes _2.png.
        var saved = Directory.GetFiles(Setting("BaseDir"), $"*{refNo}_*").Order().ToArray();
        Assert.Equal(["_0.done", "_1.pdf", "_2.png"], saved.Select(f => f[f.LastIndexOf('_')..]));
        Assert.Contains("Upload Count: 2", File.ReadAllText(saved[0]));
        Assert.Equal(pdf, File.ReadAllBytes(saved[1]));

        var dir = JobOf(refNo);
        var job = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "job.json")))!;
        Assert.Equal(Setting("ToFaxNumber"), (string?)job["Recipients"]![0]!["Destination"]);
        Assert.Equal("Refill please", (string?)job["Tags"]!["Notes"]);
        Assert.Equal("patient@example.com", (string?)job["Tags"]!["FromName"]);
        Assert.Equal(Setting("CoverPageTemplate"), (string?)job["CoversheetTemplateId"]);
        // Job files are prefixed by attachment position, so ordering yields both uploads and then
        // the tracking log.
        var faxed = Directory.GetFiles(dir).Where(f => !f.EndsWith("job.json")).Order().ToArray();
        Assert.Equal(3, faxed.Length);
        Assert.Equal(pdf, File.ReadAllBytes(faxed[0]));
        Assert.Equal(png, File.ReadAllBytes(faxed[1]));
        Assert.Contains("Ref #:  " + refNo, File.ReadAllText(faxed[2]));
    }

    [Fact]
    public void SendingAMessageWithNoFileFaxesTheTrackingLogAlone()
    {
        Open();
        var refNo = RefNo(Send("clinic@example.com", "Please call me"));
        Assert.NotEmpty(refNo);
        var faxed = Directory.GetFiles(JobOf(refNo)).Where(f => !f.EndsWith("job.json"));
        // With no uploads the log is the first and only attachment.
        Assert.Equal([$"1_{refNo}.txt"], faxed.Select(Path.GetFileName));
    }

    [Fact]
    public void RefusedInputShowsItsErrorAndSendsNoJob()
    {
        // Counted beforehand, so the last assertion shows no refused send created a job.
        var jobs = JobCount();
        var maxFiles = int.Parse(Setting("MaxFiles"));
        var tooLarge = new byte[long.Parse(Setting("MaxFileSize")) + 1];
        // One file more than MaxFiles, each a valid one-byte pdf.
        var tooMany = Enumerable.Range(0, maxFiles + 1).Select(i => ($"rx{i}.pdf", new byte[] { 1 })).ToArray();
        Open();
        Assert.Contains($"'rx.exe' {Text("ErrFileType")}", Send("", "note", ("rx.exe", [1])));
        // A missing extension and a partial one are both reported in one response, so each file is
        // checked.
        var noOrPartType = Send("", "note", ("rx", [1]), ("rx.df", [1]));
        Assert.Contains($"'rx' {Text("ErrFileType")}", noOrPartType);
        Assert.Contains($"'rx.df' {Text("ErrFileType")}", noOrPartType);
        Assert.Contains($"'rx.pdf' {Text("ErrFileSize")}", Send("", "note", ("rx.pdf", tooLarge)));
        Assert.Contains(string.Format(Text("ErrFileCount"), maxFiles), Send("", "note", tooMany));
        Assert.Contains(Text("ErrNoContent"), Send("", ""));
        Assert.Equal(jobs, JobCount());
    }

    [Fact]
    public void AFailedSendShowsTheErrorAndWritesAnErrReceipt()
    {
        // Counted before the failure; the failed send must add exactly one .err receipt.
        var receipts = Directory.GetFiles(Setting("BaseDir"), "*_0.err").Length;
        Open();
        // Stopped after Open so the page itself still loads; the finally block restarts it for
        // later tests.
        site.StopRightFax();
        try
        {
            Assert.Contains(Text("ErrGenError"), Send("", "", ("rx.pdf", [1])));
            Assert.Equal(receipts + 1, Directory.GetFiles(Setting("BaseDir"), "*_0.err").Length);
        }
        finally { site.StartRightFax(); }
    }

    [Fact]
    public void NewRequestShowsAnEmptyFormAgain()
    {
        Open();
        Assert.NotEmpty(RefNo(Send("again@example.com", "Second message")));
        // Posted from the confirmation view; the form must come back without the previous email or
        // message.
        var html = Post(new() { [Field + "NewRequest"] = "New request" });
        Assert.Contains("_btnUpload", html);
        Assert.DoesNotContain("_divConfirm", html);
        Assert.DoesNotContain("again@example.com", html);
        Assert.DoesNotContain("Second message", html);
    }
}
