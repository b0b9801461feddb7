using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KSeF_HTTP.Tests;

// A process of this repository (the program or the KSeF stand-in) with its console output kept.
public class RunningProcess : IDisposable
{
    static readonly string Root = FindRoot();
    static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);

    readonly Process process;
    readonly StringBuilder output = new();
    public readonly string WorkDir;

    public RunningProcess(string project, string dll, string[] args, Dictionary<string, string> env, string? workDir = null)
    {
        WorkDir = workDir ?? Directory.CreateTempSubdirectory("ksef_http_").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = WorkDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        start.ArgumentList.Add(Path.Combine(Root, project, "bin", Configuration, "net9.0", dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env) start.Environment[name] = value;
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    // what the program wrote to its log files (c:\obvavan\...\Logs\*.txt, relative names here)
    public string LogFiles => string.Concat(Directory.GetFiles(WorkDir, "*.txt", SearchOption.AllDirectories).Select(File.ReadAllText));

    public bool WaitForExit(int seconds = 30) => process.WaitForExit(seconds * 1000);

    // The first match of the pattern in the output, waiting for it; null when the process ends first.
    public Match? WaitFor(string pattern, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            bool exited = process.HasExited;
            if (exited) process.WaitForExit(); // the rest of its output
            var match = Regex.Match(Output, pattern);
            if (match.Success) return match;
            if (exited) return null;
            Thread.Sleep(100);
        }
        throw new TimeoutException($"'{pattern}' not seen in:\n{Output}");
    }

    public virtual void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// The KSeF stand-in server, one for all tests; it accepts a KSeF token for our NIP and one for another NIP.
public sealed class KsefServer : RunningProcess
{
    public const string Nip = "5265877635", Token = "20261210-EC-0A1B2C3D4E-5F6A7B8C9D-01|nip-5265877635|test";
    public const string OtherNip = "7010002137", OtherToken = "20261210-EC-1111111111-2222222222-02|nip-7010002137|test";
    public static readonly KsefServer Instance = new(FreePort());

    public readonly string Url;

    KsefServer(int port) : base("stubs/KsefServer", "KsefServer.dll", [port.ToString()],
        new() { ["KSEF_TOKENS"] = $"{Nip}={Token};{OtherNip}={OtherToken}" })
    {
        Url = $"http://127.0.0.1:{port}/v2";
        if (WaitFor("KsefServer: http") == null) throw new Exception("KsefServer did not start:\n" + Output);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => base.Dispose();
    }

    public override void Dispose() { } // lives as long as the test run
}

// KSeF_HTTP started as the ERP starts it: one JSON argument, KSEF_TEST_URL pointing at the stand-in.
public sealed class KsefHttp : RunningProcess
{
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };
    public readonly int Port;

    public KsefHttp(object startArgument, string? workDir = null)
        : base("src", "KSeF_HTTP.dll", [JsonSerializer.Serialize(startArgument)], new() { ["KSEF_TEST_URL"] = KsefServer.Instance.Url }, workDir)
    {
        var match = WaitFor(@"PORT:(\d+)");
        Port = match == null ? 0 : int.Parse(match.Groups[1].Value);
    }

    public static object StartArgument(string nip = KsefServer.Nip, string token = KsefServer.Token, string certPfx = "", string certPfxPass = "", string operation = "START", int port = 8080) =>
        new { Operation = operation, Tryb = "T", Port = port, NIP = nip, TokenMF = token, CertPFX = certPfx, CertPFXPass = certPfxPass };

    public JsonElement Send(object request)
    {
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        var answer = http.PostAsync($"http://localhost:{Port}/", content).Result;
        return JsonDocument.Parse(answer.Content.ReadAsStringAsync().Result).RootElement;
    }

    // challenge, then init_session: the answer of init_session
    public JsonElement InitSession()
    {
        Assert.Equal("ok", Text(Send(new { operation = "challenge" }), "status"));
        return Send(new { operation = "init_session" });
    }

    public static string Text(JsonElement answer, string name) => answer.GetProperty(name).ToString();

    public override void Dispose()
    {
        base.Dispose();
        try { Directory.Delete(WorkDir, true); } catch (IOException) { }
    }
}

// The program, authenticated with the KSeF token of a NIP, with an online session open.
public sealed class OnlineSession : IDisposable
{
    public readonly KsefHttp Program;
    public readonly JsonElement Init, Open;

    public OnlineSession(string nip = KsefServer.Nip, string token = KsefServer.Token)
    {
        Program = new KsefHttp(KsefHttp.StartArgument(nip, token));
        Init = Program.InitSession();
        Open = Program.Send(new { operation = "session_open", accessToken = AccessToken, systemCode = "FA (3)", schemaVersion = "1-0E", formCode = "FA" });
    }

    public string AccessToken => KsefHttp.Text(Init, "accessToken");
    public string Reference => KsefHttp.Text(Open, "sessionReference");

    public JsonElement Send(object request) => Program.Send(request);

    public JsonElement SendInvoice(string xml) => Send(new { operation = "send_invoice", invoice_XML = xml });

    public JsonElement CheckStatus() => Send(new { operation = "check_status", sessionReferenceNumber = Reference, accessToken = AccessToken });

    // The test FA (3) invoice under a new number, from the seller to the buyer.
    public static string Invoice(out string number, string seller = KsefServer.Nip, string buyer = KsefServer.OtherNip)
    {
        number = $"FV/{Guid.NewGuid():N}"[..20];
        string xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "faktura_fa3.xml")).Replace("FV/1/12/2026", number);
        int buyerPart = xml.IndexOf("<Podmiot2>");
        return xml[..buyerPart].Replace(KsefServer.Nip, seller) + xml[buyerPart..].Replace(KsefServer.OtherNip, buyer);
    }

    public void Dispose() => Program.Dispose();
}
