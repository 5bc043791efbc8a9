// Stand-in for a network receipt or kitchen printer: a device, not part of the till, and not
// rebuilt with it. It listens on 127.0.0.1 (port as the argument, 9100 by default) for raw jobs as
// TouchPOS sends them over TCP, saves each job's bytes to a file in the temp folder and shows it as
// readable text: ESC/POS and Star line-mode commands are dropped, the cut and the drawer kick are
// shown as [CUT] and [DRAWER].  Run: dotnet run --project stubs/printer -- 9100
using System.Net;
using System.Net.Sockets;
using System.Text;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var codePage = Encoding.GetEncoding(858);
int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"printer-{port}")).FullName;
Console.WriteLine($"Printer stand-in on 127.0.0.1:{port}; jobs are saved in {folder}");

for (int n = 1; ; n++)
{
    using var client = await listener.AcceptTcpClientAsync();
    var received = new MemoryStream();
    await client.GetStream().CopyToAsync(received);
    byte[] job = received.ToArray();
    string file = Path.Combine(folder, $"job-{DateTime.Now:yyyyMMdd-HHmmss}-{n}.prn");
    File.WriteAllBytes(file, job);
    Console.WriteLine($"──── {file} ({job.Length} bytes) ────");
    Console.WriteLine(Readable(job));
}

// The job's text, its commands dropped except the cut and the drawer kick.
string Readable(byte[] job)
{
    var text = new StringBuilder();
    var run = new List<byte>();
    for (int i = 0; i < job.Length;)
    {
        if (job[i] >= 0x20 || job[i] == 0x0A) { run.Add(job[i++]); continue; }
        text.Append(codePage.GetString(run.ToArray()));
        run.Clear();
        var (length, shown) = Command(job, i);
        text.Append(shown);
        i += length;
    }
    return text.Append(codePage.GetString(run.ToArray())).ToString();
}

// The length of the command at i, and what to show for it.
static (int length, string shown) Command(byte[] b, int i)
{
    byte At(int k) => i + k < b.Length ? b[i + k] : (byte)0;
    return (b[i], At(1)) switch
    {
        (0x1B, (byte)'@') or (0x1B, (byte)'F') => (2, ""),          // initialise; Star bold off
        (0x1B, (byte)'E') => (At(2) <= 1 ? 3 : 2, ""),               // bold: ESC/POS ESC E n, Star ESC E
        (0x1B, (byte)'t') or (0x1B, (byte)'a') => (3, ""),          // code page; align (ESC/POS)
        (0x1B, (byte)'i') or (0x1B, 0x1D) => (4, ""),               // Star size; Star code page / align
        (0x1B, (byte)'d') => (3, "[CUT]\n"),                        // Star cut
        (0x1B, (byte)'p') => (5, "[DRAWER]\n"),                     // ESC/POS drawer kick
        (0x1B, _) => (2, ""),
        (0x1D, (byte)'!') => (3, ""),                               // ESC/POS size
        (0x1D, (byte)'V') => (At(2) >= 65 ? 4 : 3, "[CUT]\n"),      // ESC/POS cut
        (0x07, _) => (1, "[DRAWER]\n"),                             // Star drawer kick
        _ => (1, ""),
    };
}
