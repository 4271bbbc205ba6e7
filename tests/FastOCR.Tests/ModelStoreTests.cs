/*
 * Tests the weights download against a loopback HTTP server that records the Range start of every
 * request. The store must resume after a cut with a Range request, check the SHA-256 from the
 * manifest and publish the file only when it matches. It must also skip the server entirely on a
 * later start once verified weights exist. The options allow plain http and retry after 10 ms, so
 * the retry happens quickly.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FastOCR.Layout;

namespace FastOCR.Tests;

public sealed class ModelStoreTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("fastocr-models-").FullName;
    /// <summary>
    /// 300,000 bytes, so that the half sent by the first answer, 150,000 bytes, is a real partial
    /// body.
    /// </summary>
    private readonly byte[] weights = RandomNumberGenerator.GetBytes(300_000);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void DownloadResumesAfterACutAndPublishesVerifiedWeights()
    {
        // The first answer stops half way; the retry must ask for the rest only.
        using var server = new WeightsServer((request, from) => request == 0
            ? (weights, 0, weights.Length / 2)
            : (weights, from, weights.Length - from));
        // The manifest's hash and size describe these exact bytes, so the download can only pass
        // after a complete and correct resume.
        var store = new ModelStore(Options(server, SHA256.HashData(weights)));
        var states = new List<ModelState>();
        // States are added under a lock because the handler may run on a thread other than the
        // test's.
        store.Changed += status => { lock (states) states.Add(status.State); };

        store.Start();
        store.WaitUntilIdle();

        Assert.Equal(ModelState.Ready, store.Status.State);
        Assert.Equal(weights, File.ReadAllBytes(store.WeightsPath!));
        Assert.Equal(2, server.Ranges.Count);
        Assert.Null(server.Ranges[0]);
        // A positive start on the retry shows that the partial bytes were kept and only the rest
        // was asked for.
        Assert.True(server.Ranges[1] > 0);
        Assert.Contains(ModelState.Downloading, states);

        // A later start finds the marker and announces Ready without asking the server again.
        var again = new ModelStore(Options(server, SHA256.HashData(weights)));
        var announced = new List<ModelState>();
        again.Changed += status => { lock (announced) announced.Add(status.State); };
        again.Start();
        again.WaitUntilIdle();
        // Only Ready is announced and the request count stays at 2, so the marker alone settles
        // the second start.
        Assert.Equal([ModelState.Ready], announced);
        Assert.Equal(2, server.Ranges.Count);
    }

    [Fact]
    public void HashMismatchEndsFailedWithoutWeights()
    {
        using var server = new WeightsServer((_, from) => (weights, from, weights.Length - from));
        // The expected hash belongs to a single byte, so the complete download can never match it.
        var store = new ModelStore(Options(server, SHA256.HashData(new byte[] { 1 })));

        store.Start();
        store.WaitUntilIdle();

        Assert.Equal(ModelState.Failed, store.Status.State);
        Assert.Null(store.WeightsPath);
        // A single request means a hash mismatch is not retried. The empty directory shows that no
        // partial or final file is left behind.
        Assert.Single(server.Ranges);
        Assert.Empty(Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories));
    }

    private ModelStoreOptions Options(WeightsServer server, byte[] sha) => new()
    {
        Manifest = new ModelManifest
        {
            Id = "heron",
            WeightsSha256 = Convert.ToHexStringLower(sha),
            WeightsBytes = weights.Length,
            WeightsUrl = server.Url,
        },
        Directory = directory,
        AllowedSchemes = new HashSet<string> { "http" },
        MaxAttempts = 3,
        RetryDelay = TimeSpan.FromMilliseconds(10),
    };

    /// <summary>A one-file HTTP server on the loopback address: answers each GET with the slice
    /// the callback picks (request number, requested start) and records the Range starts.</summary>
    private sealed class WeightsServer : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly Func<int, int, (byte[] Data, int Offset, int Count)> answer;

        public WeightsServer(Func<int, int, (byte[] Data, int Offset, int Count)> answer)
        {
            this.answer = answer;
            listener.Start();
            // Port 0 lets the system pick a free port, and LocalEndpoint then gives the bound
            // address for the URL.
            Url = new Uri($"http://{listener.LocalEndpoint}/model.onnx");
            // A background thread, so a blocked Accept cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Uri Url { get; }
        public List<int?> Ranges { get; } = new();

        public void Dispose() => listener.Stop();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    using var stream = client.GetStream();
                    var head = new StringBuilder();
                    // Reads the request head one byte at a time until the blank line. ReadByte
                    // returns -1 on a closed connection, which ends the loop early.
                    for (int next; !head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal)
                        && (next = stream.ReadByte()) >= 0;)
                        head.Append((char)next);
                    var range = Regex.Match(head.ToString(), @"Range: bytes=(\d+)-", RegexOptions.IgnoreCase);
                    // Only the start of an open-ended Range is parsed. A request without a Range
                    // gets a 200 with the whole file.
                    int? from = range.Success ? int.Parse(range.Groups[1].Value) : null;
                    // The count before the add numbers the requests from 0.
                    var request = Ranges.Count;
                    Ranges.Add(from);
                    var (data, offset, count) = answer(request, from ?? 0);
                    var status = from is null
                        ? "200 OK"
                        : $"206 Partial Content\r\nContent-Range: bytes {from}-{data.Length - 1}/{data.Length}";
                    // Content-Length announces everything from offset to the end, but only count
                    // bytes are written. For request 0 that means 300,000 announced and 150,000
                    // sent, and with Connection: close the client sees a short body.
                    var length = data.Length - offset;
                    stream.Write(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {status}\r\nContent-Length: {length}\r\nConnection: close\r\n\r\n"));
                    stream.Write(data, offset, count);
                }
            }
            // Stopping the listener ends the loop: Accept then throws, as a socket or "not listening" error.
            catch (Exception error) when (error is SocketException or ObjectDisposedException or IOException
                or InvalidOperationException)
            {
            }
        }
    }
}
