// Stand-in for the game server and the licence/sign-in server that the client calls over HTTP.
// It is not the real server: a small loopback listener (127.0.0.1, free port) that answers the
// endpoints the client calls with the shapes it reads. Game state is computed from the requests:
// each session plays arithmetic questions up the variant's money ladder, intents move it on.
// Licence check, login, password change, login hints and account recovery always refuse, and
// every game endpoint refuses a request without a licence token.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WerWirdMillionaer.Stubs.GameServer;

public sealed class StubGameServer : IDisposable
{
    private static readonly int[] Amounts = { 50, 100, 200, 300, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000, 125000, 500000, 1000000 };
    private static readonly int[] SafetyLevels = { 4, 9 };
    private static readonly string[] LifelineCodes = { "FIFTYFIFTY", "PHONE", "AUDIENCE" };
    private static readonly string[] SignInPaths =
        { "check_license.php", "client_login.php", "client_change_password.php", "client_login_hint.php", "client_account_recovery.php" };

    private readonly HttpListener _listener = new();
    private readonly Dictionary<int, Session> _sessions = new();
    private readonly object _gate = new();
    private JsonNode? _remoteDisplay;
    private int _nextSessionId = 100;

    public StubGameServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(SiteBaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public string SiteBaseUrl => "http://127.0.0.1:" + Port;
    public string ApiBaseUrl => SiteBaseUrl + "/wwm/api";

    /// <summary>Newest client release that client_update.php reports.</summary>
    public string LatestClientTag { get; set; } = "v1.0";

    /// <summary>File served as that release by client_release.php; client_update.php names its download only when set.</summary>
    public string? ClientReleaseFile { get; set; }

    /// <summary>Folder whose sub-folders holding files are served as soundsets, id = relative path (one file per sound key).</summary>
    public string? SoundsetRoot { get; set; }

    /// <summary>Paths of every request received, in order.</summary>
    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            JsonNode reply;
            if (!Authorized(context.Request))
            {
                context.Response.StatusCode = 401;
                reply = Refuse("Kein gültiger Lizenz-Token.");
            }
            else if ((SoundsetFileBytes(context.Request) ?? ReleaseFileBytes(context.Request)) is { } file)
            {
                context.Response.ContentType = "application/octet-stream";
                await context.Response.OutputStream.WriteAsync(file);
                context.Response.Close();
                continue;
            }
            else try
            {
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (_gate)
                    reply = Answer(context.Request, body);
            }
            catch (Exception ex)
            {
                reply = Refuse(ex.Message);
            }

            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>Game endpoints need the licence's bearer token; sign-in and the passive TV display do not.</summary>
    private static bool Authorized(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Split('/').Last();
        return SignInPaths.Contains(path) || path == "remote_display_state.php"
            || (request.Headers["Authorization"] ?? string.Empty).StartsWith("Bearer ", StringComparison.Ordinal);
    }

    private JsonNode Answer(HttpListenerRequest request, string body)
    {
        var path = request.Url!.AbsolutePath.Split('/').Last();
        var query = request.QueryString;
        Requests.Add(path);
        var json = body.Length > 0 ? JsonNode.Parse(body) : null;

        if (SignInPaths.Contains(path))
            return Refuse("Anmeldung abgelehnt: dieser Server vergibt keine Lizenzen.");

        switch (path)
        {
            case "active-variant.php": return Variant();
            case "variants.php":
                return new JsonObject { ["ok"] = true, ["variants"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Standard", ["vkey"] = "standard" }) };
            case "variant_customization.php":
                return new JsonObject { ["ok"] = true, ["variant_id"] = 1, ["revision"] = "1" };
            case "session.php": return SessionRequest(json!);
            case "game_state.php":
            {
                var session = _sessions.GetValueOrDefault(int.Parse(query["session_id"] ?? "0"));
                if (session == null)
                    return Refuse("Unbekannte Session.");
                var since = long.Parse(query["since_seq"] ?? "0");
                return new JsonObject { ["ok"] = true, ["state"] = since > 0 && since >= session.Seq ? null : session.ToState() };
            }
            case "game_intent.php": return Intent(json!);
            case "remote_display_state.php":
                if (request.HttpMethod == "POST")
                    _remoteDisplay = json;
                return new JsonObject { ["ok"] = true, ["state"] = _remoteDisplay?.DeepClone() };
            case "soundsets.php":
                return new JsonObject { ["ok"] = true, ["soundsets"] = new JsonArray(SoundsetIds().Select(id =>
                    (JsonNode)new JsonObject { ["id"] = id, ["manifestUrl"] = "/wwm/api/soundset_manifest.php?id=" + Uri.EscapeDataString(id) }).ToArray()) };
            case "soundset_active.php":
                return new JsonObject { ["ok"] = true, ["activeSoundset"] = SoundsetIds().FirstOrDefault() };
            case "soundset_manifest.php": return SoundsetManifest(query["id"] ?? string.Empty);
            case "client_update.php":
                return new JsonObject { ["ok"] = true, ["latest_tag"] = LatestClientTag, ["download_url"] = ClientReleaseFile == null ? null : ApiBaseUrl + "/client_release.php" };
            default:
                return Refuse("Unbekannter Endpunkt " + path);
        }
    }

    private IEnumerable<string> SoundsetIds() => SoundsetRoot == null
        ? Enumerable.Empty<string>()
        : Directory.GetDirectories(SoundsetRoot, "*", SearchOption.AllDirectories).Where(d => Directory.GetFiles(d).Length > 0)
            .Select(d => Path.GetRelativePath(SoundsetRoot, d).Replace('\\', '/')).Order();

    private JsonNode SoundsetManifest(string id)
    {
        if (!SoundsetIds().Contains(id))
            return Refuse("Unbekanntes Soundset.");
        var files = Directory.GetFiles(Path.Combine(SoundsetRoot!, id)).Order().Select(f => (JsonNode)new JsonObject
        {
            ["key"] = Path.GetFileNameWithoutExtension(f),
            ["url"] = Path.GetFileName(f),
            ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant()
        });
        return new JsonObject { ["id"] = id, ["version"] = 1, ["files"] = new JsonArray(files.ToArray()) };
    }

    /// <summary>soundset_file.php?path=&lt;soundset&gt;/&lt;file&gt;: the file's bytes, or null when it is not served.</summary>
    private byte[]? SoundsetFileBytes(HttpListenerRequest request)
    {
        if (SoundsetRoot == null || !request.Url!.AbsolutePath.EndsWith("/soundset_file.php", StringComparison.Ordinal))
            return null;
        var file = Path.GetFullPath(Path.Combine(SoundsetRoot, request.QueryString["path"] ?? string.Empty));
        return file.StartsWith(Path.GetFullPath(SoundsetRoot), StringComparison.Ordinal) && File.Exists(file)
            ? File.ReadAllBytes(file) : null;
    }

    private byte[]? ReleaseFileBytes(HttpListenerRequest request) =>
        File.Exists(ClientReleaseFile) && request.Url!.AbsolutePath.EndsWith("/client_release.php", StringComparison.Ordinal) ? File.ReadAllBytes(ClientReleaseFile) : null;

    private static JsonObject Refuse(string message) => new() { ["ok"] = false, ["message"] = message, ["error"] = message };

    private static JsonObject Variant()
    {
        var levels = new JsonArray();
        for (var i = 0; i < Amounts.Length; i++)
            levels.Add(new JsonObject { ["level_index"] = i, ["amount"] = Amounts[i], ["is_safety"] = SafetyLevels.Contains(i) ? 1 : 0, ["display_text"] = Amounts[i] + " €" });
        var lifelines = new JsonArray();
        for (var i = 0; i < LifelineCodes.Length; i++)
            lifelines.Add(new JsonObject { ["lifeline_code"] = LifelineCodes[i], ["sort_order"] = i });
        return new JsonObject
        {
            ["ok"] = true,
            ["variant"] = new JsonObject { ["id"] = 1, ["name"] = "Standard", ["vkey"] = "standard", ["currency"] = "EUR" },
            ["levels"] = levels,
            ["lifelines"] = lifelines
        };
    }

    private JsonNode SessionRequest(JsonNode json)
    {
        if ((string?)json["action"] == "end")
        {
            _sessions.Remove((int)json["session_id"]!);
            return new JsonObject { ["ok"] = true };
        }

        var session = new Session(_nextSessionId++, (string?)json["host_name"] ?? string.Empty);
        _sessions[session.Id] = session;
        return new JsonObject { ["ok"] = true, ["session_id"] = session.Id };
    }

    private JsonNode Intent(JsonNode json)
    {
        var session = _sessions.GetValueOrDefault((int)json["session_id"]!);
        if (session == null)
            return Refuse("Unbekannte Session.");
        var error = session.Apply((string?)json["intent"] ?? string.Empty, json["payload"] as JsonObject ?? new JsonObject());
        return error != null
            ? new JsonObject { ["ok"] = false, ["error"] = error }
            : new JsonObject { ["ok"] = true, ["state"] = session.ToState() };
    }

    public void Dispose() => _listener.Close();

    /// <summary>One game: level, the current sum question, lock, reveal and what the lifelines did.</summary>
    private sealed class Session
    {
        private readonly string _hostName;
        private string _screen = "pregame";
        private string _phase = "fastest_finger";
        private int _level = -1;
        private int _reveal;
        private int _locked = -1, _correctShown = -1, _wrong = -1;
        private int _payoutLevel = -1, _payoutAmount;
        private int _correct;
        private string _text = string.Empty;
        private int[] _answers = Array.Empty<int>();
        private readonly List<string> _lifelinesUsed = new();
        private int[] _eliminated = Array.Empty<int>();
        private string? _lifelineActive;
        private JsonObject? _lifelinePayload;
        private readonly int[] _ffNumbers = Enumerable.Range(0, 4).Select(_ => Random.Shared.Next(1, 1000)).Distinct().ToArray();
        private int _ffStage = 1;
        private JsonArray _audioCommands = new();
        private int _closingStage;
        private int _adStage;
        private bool _rules;
        private JsonObject? _ffResult;

        public Session(int id, string hostName)
        {
            Id = id;
            _hostName = hostName;
            if (_ffNumbers.Length < 4)
                _ffNumbers = new[] { 4, 1, 3, 2 };
        }

        /// <summary>
        /// Fastest finger: order the four numbers from smallest to largest. Stage 1 shows the board,
        /// `next` shows the question (2), then the answers (3); one order ends the round (8, winner).
        /// </summary>
        private string FfCorrectOrder => string.Concat(Enumerable.Range(0, 4).OrderBy(i => _ffNumbers[i]).Select(i => "ABCD"[i]));

        public int Id { get; }
        public long Seq { get; private set; } = 1;

        public string? Apply(string intent, JsonObject payload)
        {
            _audioCommands = new JsonArray();
            var error = intent switch
            {
                "next" => Next(),
                "lock_answer" => Lock(((string?)payload["answer"] ?? string.Empty).Trim().ToUpperInvariant()),
                "stop" => Stop(),
                "lifeline" => Lifeline(((string?)payload["lifeline"] ?? string.Empty).Trim().ToUpperInvariant()),
                "rules" => Rules(),
                "ff_answer" => FfAnswer(((string?)payload["answer"] ?? string.Empty).Trim().ToUpperInvariant()),
                _ => "Unbekannter Intent " + intent
            };
            if (error == null)
                Seq++;
            return error;
        }

        private string? Next()
        {
            if (_rules)
            {
                _rules = false;
                return null;
            }
            if (_screen is "gameover" or "closing")
                return Closing();
            if (_phase == "correct" && SafetyLevels.Contains(_level) && _adStage < 3)
            {
                _adStage++;
                return null;
            }
            _adStage = 0;
            if (_screen == "pregame" && _ffStage is 1 or 2)
            {
                _ffStage++;
                return null;
            }
            if (_screen == "pregame" || _phase == "correct")
            {
                if (_level + 1 >= Amounts.Length)
                    return Finish(_level);
                NewQuestion(_level + 1);
                return null;
            }
            if (_reveal < 5)
            {
                _reveal++;
                return null;
            }
            if (_locked < 0)
                return "Erst eine Antwort einloggen.";

            _correctShown = _correct;
            _audioCommands.Add(new JsonObject { ["key"] = $"sfx.question.{(_locked == _correct ? "correct" : "wrong")}.level_{_level + 1}" });
            if (_locked != _correct)
            {
                _wrong = _locked;
                var safety = SafetyLevels.Where(l => l < _level).DefaultIfEmpty(-1).Max();
                return Finish(safety, wrongAnswer: true);
            }
            _phase = "correct";
            _payoutLevel = _level;
            _payoutAmount = Amounts[_level];
            return _level == Amounts.Length - 1 ? Finish(_level) : null;
        }

        /// <summary>Rules mode, between questions: the host explains the rules until the next step.</summary>
        private string? Rules()
        {
            if (_rules || !(_screen == "pregame" || _phase == "correct"))
                return "Regelmodus nur zwischen den Fragen.";
            _rules = true;
            return null;
        }

        /// <summary>After the game: black screen, then the payout card, then the end screen.</summary>
        private string? Closing()
        {
            if (_closingStage >= 3)
                return "Das Spiel ist beendet.";
            _screen = "closing";
            _closingStage++;
            return null;
        }

        private string? FfAnswer(string order)
        {
            if (_ffStage is < 1 or > 3)
                return "Die Auswahlrunde ist nicht offen.";
            var correct = order == FfCorrectOrder;
            _ffStage = 8;
            _ffResult = new JsonObject
            {
                ["ff_session"] = Id, ["correct_order"] = FfCorrectOrder, ["winner"] = correct ? "Kandidat" : string.Empty,
                ["answers"] = new JsonArray(new JsonObject { ["name"] = "Kandidat", ["answer"] = order, ["is_correct"] = correct })
            };
            return null;
        }

        private string? Lock(string letter)
        {
            var index = "ABCD".IndexOf(letter, StringComparison.Ordinal);
            if (letter.Length != 1 || index < 0)
                return "Ungültige Antwort.";
            if (_screen != "game" || _reveal < 5 || _locked >= 0)
                return "Einloggen ist jetzt nicht möglich.";
            if (_eliminated.Contains(index))
                return "Diese Antwort ist durch 50:50 weggefallen.";
            _locked = index;
            _phase = "locked";
            return null;
        }

        private string? Stop()
        {
            if (_screen != "game" || _locked >= 0)
                return "Aufhören ist jetzt nicht möglich.";
            return Finish(_level - 1);
        }

        private string? Lifeline(string code)
        {
            if (!LifelineCodes.Contains(code))
                return "Unbekannter Joker.";
            if (_screen != "game" || _reveal < 5 || _locked >= 0)
                return "Joker ist jetzt nicht möglich.";
            if (_lifelinesUsed.Contains(code))
                return "Joker bereits verwendet.";
            _lifelinesUsed.Add(code);
            var wrong = Enumerable.Range(0, 4).Where(i => i != _correct && !_eliminated.Contains(i)).ToArray();
            switch (code)
            {
                case "FIFTYFIFTY":
                    _eliminated = wrong.OrderBy(_ => Random.Shared.Next()).Take(2).OrderBy(i => i).ToArray();
                    break;
                case "AUDIENCE":
                    var percents = new int[4];
                    var rest = 100;
                    foreach (var i in wrong)
                    {
                        percents[i] = Random.Shared.Next(0, rest / (wrong.Length + 1));
                        rest -= percents[i];
                    }
                    percents[_correct] = rest;
                    _lifelineActive = code;
                    _lifelinePayload = new JsonObject { ["percents"] = new JsonArray(percents.Select(p => (JsonNode)p).ToArray()) };
                    break;
                case "PHONE":
                    _lifelineActive = code;
                    var letter = "ABCD"[_correct].ToString();
                    _lifelinePayload = new JsonObject
                    {
                        ["phase"] = "answer", ["answer_stage_mode"] = "text", ["suggested_letter"] = letter,
                        ["message"] = "Ich bin mir ziemlich sicher: " + letter + " – " + _answers[_correct] + "."
                    };
                    break;
            }
            return null;
        }

        private string? Finish(int payoutLevel, bool wrongAnswer = false)
        {
            _screen = "gameover";
            _phase = wrongAnswer ? "wrong" : "finished";
            _payoutLevel = payoutLevel;
            _payoutAmount = payoutLevel >= 0 ? Amounts[payoutLevel] : 0;
            return null;
        }

        private void NewQuestion(int level)
        {
            _screen = "game";
            _phase = "question";
            _ffStage = 0;
            _level = level;
            _reveal = 0;
            _locked = _correctShown = _wrong = -1;
            _eliminated = Array.Empty<int>();
            _lifelineActive = null;
            _lifelinePayload = null;
            var a = Random.Shared.Next(2, 20 * (level + 1));
            var b = Random.Shared.Next(2, 20 * (level + 1));
            _text = $"Wie viel ist {a} + {b}?";
            _correct = Random.Shared.Next(4);
            _answers = Enumerable.Range(0, 4).Select(i => a + b + (i - _correct) * (level + 1)).ToArray();
        }

        public JsonObject ToState() => new()
        {
            ["session_id"] = Id,
            ["seq"] = Seq,
            ["host_name"] = _hostName,
            ["screen"] = _screen,
            ["phase"] = _rules ? "rules" : _phase,
            ["ui_config"] = new JsonObject { ["rules_mode"] = _rules, ["money_ladder_visible"] = true },
            ["level_index"] = _level,
            ["question"] = _level < 0 ? null : new JsonObject
            {
                ["id"] = Id * 100 + _level, ["level"] = _level + 1, ["text"] = _text,
                ["a"] = _answers[0].ToString(), ["b"] = _answers[1].ToString(), ["c"] = _answers[2].ToString(), ["d"] = _answers[3].ToString(),
                ["correct"] = _correctShown >= 0 ? "ABCD"[_correct].ToString() : null
            },
            ["reveal_step"] = _reveal,
            ["locked_answer"] = _locked,
            ["correct_answer"] = _correctShown,
            ["wrong_answer"] = _wrong,
            ["eliminated_answers"] = new JsonArray(_eliminated.Select(i => (JsonNode)i).ToArray()),
            ["lifelines_used"] = new JsonArray(_lifelinesUsed.Select(c => (JsonNode)c).ToArray()),
            ["lifeline_active"] = _lifelineActive,
            ["lifeline_subphase"] = _lifelineActive == "AUDIENCE" ? "result" : (string?)_lifelinePayload?["phase"],
            ["lifeline_payload"] = _lifelinePayload?.DeepClone(),
            ["gameplay_moderator_hints"] = _lifelineActive != "AUDIENCE" ? null : new JsonObject
            {
                ["audience"] = "Die Mehrheit des Publikums stimmt für " + "ABCD"[_correct] + "."
            },
            ["payout_level"] = _payoutLevel,
            ["payout_amount"] = _payoutAmount,
            ["inputs_enabled"] = _screen == "game",
            ["audio_commands"] = _audioCommands.DeepClone(),
            ["ad_break_blocking"] = _adStage > 0,
            ["ad_break_stage"] = _adStage,
            ["ad_break_payload"] = _adStage == 0 ? null : new JsonObject
            {
                ["countdown_seconds"] = (3 - _adStage) * 30, ["video_engine"] = "skip",
                ["host_prompt"] = "Werbepause nach " + Amounts[_level] + " €."
            },
            ["closing_stage"] = _closingStage,
            ["closing_payout_index"] = _closingStage >= 2 ? 0 : -1,
            ["closing_payouts"] = _closingStage == 0 ? null : new JsonObject
            {
                ["entries"] = new JsonArray(new JsonObject { ["contestant_name"] = "Kandidat", ["payout_display"] = _payoutAmount + " €" })
            },
            ["closing_complete"] = _closingStage >= 3,
            ["closing_screen"] = _closingStage >= 3 ? "black" : null,
            ["ff_session"] = Id,
            ["ff_stage"] = _ffStage,
            ["ff_question"] = new JsonObject
            {
                ["ff_session"] = Id, ["question_id"] = Id, ["frage"] = "Ordnen Sie die Zahlen aufsteigend!",
                ["a"] = _ffNumbers[0].ToString(), ["b"] = _ffNumbers[1].ToString(), ["c"] = _ffNumbers[2].ToString(), ["d"] = _ffNumbers[3].ToString(),
                ["correct_order"] = _ffStage == 8 ? FfCorrectOrder : string.Empty
            },
            ["ff_result"] = _ffResult?.DeepClone(),
            ["ff_has_winner"] = ((string?)_ffResult?["winner"])?.Length > 0
        };
    }
}
