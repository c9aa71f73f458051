// Stand-in server for three outside services that cannot be had here: the jokes API (random,
// listen, vote, report, add, health), the update service (manifest and package) and the online
// neural voice (a WebSocket renderer, answering silent MP3 frames). It listens on 127.0.0.1 only.
//   --port N            port to listen on; 0 (default) picks a free one. The first line printed is
//                       the address, "http://127.0.0.1:PORT/".
//   --min-version V     lowest X-App-Version accepted (default 0.1.0); lower gives 403
//   --rate-limit N      random.php requests per device and minute (default 0: no limit)
//   --update-version V  version offered by app-update.php (default 0.1.20)
//   --installer FILE    the installer stand-in packed into the update zip
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class StubServer
{
    static readonly string[] Reasons = { "offensive", "wrong_level", "spam", "duplicate", "other" };
    static readonly object Sync = new object();
    static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
    static List<JsonObject> jokes;
    static readonly Dictionary<long, int> listens = new Dictionary<long, int>();
    static readonly Dictionary<(long, string), int> votes = new Dictionary<(long, string), int>();
    static readonly HashSet<(long, string)> reports = new HashSet<(long, string)>();
    static readonly List<string> submitted = new List<string>();
    static readonly Dictionary<string, List<DateTime>> requests = new Dictionary<string, List<DateTime>>();
    static byte[] package;
    static string packageName, installerName, baseUrl;
    static byte[] installer;

    static void Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2) Options[args[i].TrimStart('-')] = args[i + 1];
        string dir = AppContext.BaseDirectory;
        jokes = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "jokes.json"))).AsArray().Select(j => j.AsObject()).ToList();
        string version = Option("update-version", "0.1.20");
        installerName = "RenvaTo_Setup_" + version + ".exe";
        packageName = "RenvaTo_v" + version + ".zip";
        installer = File.ReadAllBytes(Option("installer", Path.Combine(dir, "RenvaToSetup.exe")));
        using (MemoryStream zip = new MemoryStream())
        {
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // A fixed time keeps the package's bytes and sha256 the same at every start.
                ZipArchiveEntry entry = archive.CreateEntry(installerName, CompressionLevel.NoCompression);
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using (Stream stream = entry.Open()) stream.Write(installer);
            }
            package = zip.ToArray();
        }

        int port = int.Parse(Option("port", "0"));
        if (port == 0) { TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        baseUrl = "http://127.0.0.1:" + port + "/";
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine(baseUrl);
        Console.Out.Flush();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Handle(context));
        }
    }

    static string Option(string name, string fallback) => Options.TryGetValue(name, out string value) ? value : fallback;

    static async Task Handle(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.EndsWith("/readaloud/edge/v1") && context.Request.IsWebSocketRequest) { await Speak(context); return; }
            if (path == "/download/" + packageName) { Reply(context, 200, package, "application/zip"); return; }
            if (path == "/api/app-update.php") { Json(context, 200, Manifest()); return; }
            if (!path.StartsWith("/api/")) { Json(context, 404, Error("not_found")); return; }
            string device = context.Request.Headers["X-Device-Id"];
            if (string.IsNullOrWhiteSpace(device)) { Json(context, 401, Error("invalid_device")); return; }
            if (!Version.TryParse(context.Request.Headers["X-App-Version"], out Version app) || app < Version.Parse(Option("min-version", "0.1.0")))
            { Json(context, 403, Error("unsupported_version")); return; }
            JsonObject body = null;
            if (context.Request.HttpMethod == "POST")
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = JsonNode.Parse(await reader.ReadToEndAsync())?.AsObject();
            lock (Sync)
            {
                var (status, answer) = path switch
                {
                    "/api/random.php" => Random(context.Request.QueryString, device),
                    "/api/listen.php" => Listen(body),
                    "/api/vote.php" => Vote(body),
                    "/api/report.php" => Report(body),
                    "/api/add.php" => Add(body),
                    "/api/health.php" => (200, new JsonObject { ["ok"] = true, ["db"] = "ok", ["version"] = "stub-1.0" }),
                    _ => (404, Error("not_found"))
                };
                Json(context, status, answer);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try { Json(context, 400, Error("bad_request")); } catch { }
        }
    }

    static JsonObject Error(string code, string message = null)
    {
        JsonObject error = new JsonObject { ["ok"] = false, ["error"] = code };
        if (message != null) error["message"] = message;
        return error;
    }

    static (int, JsonObject) Random(System.Collections.Specialized.NameValueCollection query, string device)
    {
        int limit = int.Parse(Option("rate-limit", "0"));
        if (limit > 0)
        {
            if (!requests.TryGetValue(device, out List<DateTime> times)) requests[device] = times = new List<DateTime>();
            times.RemoveAll(t => DateTime.UtcNow - t >= TimeSpan.FromMinutes(1));
            if (times.Count >= limit)
            {
                JsonObject limited = Error("rate_limit");
                limited["retry_after"] = (int)Math.Ceiling((times[0].AddMinutes(1) - DateTime.UtcNow).TotalSeconds);
                return (429, limited);
            }
            times.Add(DateTime.UtcNow);
        }
        string pool = query["pool"];
        if (pool != "universal" && pool != "youth" && pool != "adult") return (400, Error("invalid_pool"));
        int count = Math.Max(1, Math.Min(10, int.TryParse(query["limit"], out int n) ? n : 1));
        HashSet<long> exclude = new HashSet<long>(Split(query["exclude"]).Select(long.Parse));
        HashSet<string> tags = new HashSet<string>(Split(query["exclude_tags"]));
        List<JsonObject> picked = jokes.Where(j => (string)j["pool"] == pool && !exclude.Contains((long)j["id"])
                && !j["tags"].AsArray().Any(t => tags.Contains((string)t)))
            .OrderBy(_ => System.Random.Shared.Next()).Take(count).ToList();
        JsonArray list = new JsonArray();
        foreach (JsonObject joke in picked)
        {
            long id = (long)joke["id"];
            JsonObject copy = joke.DeepClone().AsObject();
            copy["language"] = "pl";
            copy["up_votes"] = votes.Count(v => v.Key.Item1 == id && v.Value > 0);
            copy["down_votes"] = votes.Count(v => v.Key.Item1 == id && v.Value < 0);
            list.Add(copy);
        }
        return (200, new JsonObject { ["ok"] = true, ["jokes"] = list });
    }

    static IEnumerable<string> Split(string value) => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static bool Known(JsonObject body, out long id)
    {
        id = body?["joke_id"]?.GetValue<long>() ?? 0;
        long wanted = id;
        return jokes.Any(j => (long)j["id"] == wanted);
    }

    static (int, JsonObject) Listen(JsonObject body)
    {
        if (!Known(body, out long id)) return (404, Error("not_found"));
        listens[id] = listens.GetValueOrDefault(id) + 1;
        return (200, new JsonObject { ["ok"] = true });
    }

    static (int, JsonObject) Vote(JsonObject body)
    {
        if (!Known(body, out long id)) return (404, Error("not_found"));
        int vote = body["vote"]?.GetValue<int>() ?? 0;
        if (vote != 1 && vote != -1) return (400, Error("invalid_vote"));
        votes[(id, (string)body["device_id"] ?? "")] = vote;
        return (200, new JsonObject { ["ok"] = true });
    }

    static (int, JsonObject) Report(JsonObject body)
    {
        if (!Known(body, out long id)) return (404, Error("not_found"));
        string reason = (string)body["reason"];
        if (!Reasons.Contains(reason)) return (400, Error("invalid_reason"));
        if (reason == "other" && string.IsNullOrWhiteSpace((string)body["comment"])) return (400, Error("comment_required", "Opisz problem."));
        bool already = !reports.Add((id, (string)body["device_id"] ?? ""));
        return (200, new JsonObject { ["ok"] = true, ["already_reported"] = already });
    }

    static (int, JsonObject) Add(JsonObject body)
    {
        if (body?["rights_confirmed"]?.GetValue<bool>() != true) return (400, Error("rights_confirmation_required"));
        if ((string)body["terms_version"] != "2026-08-23") return (400, Error("terms_update_required"));
        string text = ((string)body["text"] ?? "").Trim();
        if (text.Length < 12 || text.Length > 2000) return (400, Error("invalid_length", "Dowcip musi mieć od 12 do 2000 znaków."));
        string key = Normalize(text);
        if (jokes.Any(j => Normalize((string)j["text"]) == key) || submitted.Contains(key)) return (409, Error("duplicate"));
        submitted.Add(key);
        return (200, new JsonObject { ["ok"] = true, ["message"] = "Dowcip czeka na moderację." });
    }

    static string Normalize(string text) => Regex.Replace(text.Trim().ToLowerInvariant(), @"\s+", " ");

    static JsonObject Manifest()
    {
        string version = Option("update-version", "0.1.20");
        return new JsonObject
        {
            ["ok"] = true, ["product"] = "wo-dowcipy-windows", ["version"] = version,
            ["download_url"] = baseUrl + "download/" + packageName, ["size"] = package.Length, ["sha256"] = Sha256(package),
            ["installer_name"] = installerName, ["installer_size"] = installer.Length, ["installer_sha256"] = Sha256(installer),
            ["notes"] = "Wersja " + version + " z poprawkami."
        };
    }

    static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    static void Json(HttpListenerContext context, int status, JsonObject body) =>
        Reply(context, status, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json; charset=utf-8");

    static void Reply(HttpListenerContext context, int status, byte[] data, string type)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data);
        context.Response.Close();
    }

    /// <summary>
    /// The voice service: speech.config, then SSML; answers turn.start, the audio as silent
    /// MPEG-2 layer III frames (24 kHz, 48 kbit/s, mono, 144 bytes and 24 ms each; about 60 ms per
    /// character of text) in binary messages, and turn.end.
    /// </summary>
    static async Task Speak(HttpListenerContext context)
    {
        WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        byte[] buffer = new byte[65536];
        while (socket.State == WebSocketState.Open)
        {
            StringBuilder message = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); return; }
                message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);
            string text = message.ToString();
            // Every message without Path:ssml, speech.config included, is dropped, so the stub
            // always answers in the same frame format, whereas the real service follows the
            // requested output format.
            if (!text.Contains("Path:ssml")) continue;
            string request = Regex.Match(text, @"X-RequestId:(\S+)").Groups[1].Value;
            string spoken = WebUtility.HtmlDecode(Regex.Replace(Regex.Match(text, @"<prosody[^>]*>(.*)</prosody>", RegexOptions.Singleline).Groups[1].Value, "<[^>]+>", ""));
            await SendText(socket, "X-RequestId:" + request + "\r\nContent-Type:application/json; charset=utf-8\r\nPath:turn.start\r\n\r\n{\"context\":{\"serviceTag\":\"stub\"}}");
            // The length depends only on the character count: 10 characters give ceil(600 / 24) =
            // 25 frames. The voice, rate and volume in the SSML are ignored, whereas the real
            // service renders with them, so there a faster rate gives shorter audio.
            int frames = (int)Math.Ceiling(spoken.Length * 60 / 24.0);
            byte[] frame = new byte[144];
            frame[0] = 0xFF; frame[1] = 0xF3; frame[2] = 0x64; frame[3] = 0xC0;
            byte[] header = Encoding.UTF8.GetBytes("X-RequestId:" + request + "\r\nContent-Type:audio/mpeg\r\nPath:audio\r\n");
            for (int sent = 0; sent < frames; sent += 32)
            {
                using MemoryStream chunk = new MemoryStream();
                chunk.WriteByte((byte)(header.Length >> 8));
                chunk.WriteByte((byte)header.Length);
                chunk.Write(header);
                for (int i = sent; i < Math.Min(frames, sent + 32); i++) chunk.Write(frame);
                await socket.SendAsync(chunk.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            await SendText(socket, "X-RequestId:" + request + "\r\nContent-Type:application/json; charset=utf-8\r\nPath:turn.end\r\n\r\n{}");
        }
    }

    static Task SendText(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
}
