/*
 * STAND-IN for the maker's cloud API that the hub reaches through CloudUploader (D2C relay,
 * notifications, connection check). State is kept in memory per company (the oid of the access
 * token's user): registration logs, notifications, diagnostician events and the plan; each machine is
 * registered to at most one company. DLL files are served from the DLL folder, their versions read
 * from the files, and firmware files from the firmware folder.
 * The stub/ endpoints let a person or a test look at and change that state.
 */
using System.Reflection;
using System.Text.Json.Nodes;

namespace BrivaVo.Stubs.CloudService
{
    /// <summary>
    /// Serves the cloud endpoints as minimal-API routes that Map adds to the given group, and keeps
    /// all company and machine state behind one lock. Locked reads the company id from the
    /// request's Items under "company" and creates that company with the configured default plan
    /// the first time the id is seen. Store and WithMachineId parse the body first and answer 400
    /// unless it is a JSON object; WithMachineId also needs a non-empty machineid. Both then run
    /// their handler under that lock. Machine routes compare the stored owner with the caller's
    /// company, so machines/status gives 0 for the caller's own machine, 2 for another company's
    /// and 1 for an unknown id. PUT machines replaces any earlier entry whatever its owner.
    /// </summary>
    public class CloudApi
    {
        private class Company
        {
            public required string Plan { get; set; }
            public List<JsonObject> RegistrationLogs { get; } = new();
            public List<JsonObject> Notifications { get; } = new();
            public List<JsonObject> Events { get; } = new();
        }

        private record Machine(string CompanyId, JsonObject Data);

        private readonly CloudServiceOptions _options;
        private readonly object _lock = new();
        private readonly Dictionary<string, Company> _companies = new();
        private readonly Dictionary<string, Machine> _machines = new();

        public CloudApi(CloudServiceOptions options)
        {
            _options = options;
        }

        public void Map(RouteGroupBuilder api)
        {
            api.MapPut("connecthub/registration_logs", Task<IResult> (HttpContext c) => Store(c, (co, body) =>
                co.RegistrationLogs.Add(new JsonObject { ["kind"] = c.Request.Path.Value!.EndsWith('/') ? "connection" : "signin", ["body"] = body })));
            api.MapGet("connecthubs/versions", () => Results.Json(new JsonArray(HubVersion())));
            api.MapGet("sendgrid/apikey", () => Results.Json(new JsonObject { ["key"] = _options.SendGridKey }));
            api.MapGet("users/subscription", (HttpContext c) => Results.Json(new JsonObject { ["plan"] = Locked(c, co => co.Plan) }));
            api.MapPost("notify/{type}/{model}/{serial}", (HttpContext c, string type, string model, string serial) => Store(c, (co, body) =>
                co.Notifications.Add(new JsonObject { ["type"] = type, ["model"] = model, ["serial"] = serial, ["body"] = body })));

            api.MapGet("machines/status", (HttpContext c, string machineid) => Results.Json(new JsonObject
            {
                ["status"] = Locked(c, _ => !_machines.TryGetValue(machineid, out var m) ? 1 : m.CompanyId == CompanyId(c) ? 0 : 2)
            }));
            api.MapPut("machines", Task<IResult> (HttpContext c) => WithMachineId(c, (id, body) =>
            {
                _machines[id] = new Machine(CompanyId(c), body);
                return Results.Json(new JsonObject { ["machineid"] = id });
            }));
            api.MapDelete("machines", Task<IResult> (HttpContext c) => WithMachineId(c, (id, _) =>
                _machines.TryGetValue(id, out var m) && m.CompanyId == CompanyId(c) && _machines.Remove(id)
                    ? Results.Json(new JsonObject { ["machineid"] = id })
                    : Results.NotFound()));
            api.MapGet("machines/nicknames", (HttpContext c, string machineids) => Results.Json(Locked(c, _ => new JsonArray(machineids.Split(',')
                .Where(id => _machines.TryGetValue(id, out var m) && m.CompanyId == CompanyId(c))
                .Select(id => (JsonNode)new JsonObject { ["machineid"] = id, ["nickname"] = _machines[id].Data["nickname"]?.DeepClone() })
                .ToArray()))));

            api.MapGet("dlls/defaults", () => Results.Json(DllVersions(_options.DefaultDlls)));
            api.MapGet("dlls/versions", (string names) => Results.Json(DllVersions(names.Split(','))));
            api.MapGet("dlls/file", (string name) => DllPath(name) is string path && Version(path) is string version
                ? Results.Json(new JsonObject { ["name"] = name, ["version"] = version, ["data"] = Convert.ToBase64String(File.ReadAllBytes(path)) })
                : Results.NotFound());

            api.MapPost("diagnostician/events", Task<IResult> (HttpContext c) => Store(c, (co, body) => co.Events.Add(body)));
            api.MapGet("firmwares/file", (string filename) => FilePath(_options.FirmwareFolder, filename) is string path
                ? Results.Json(new JsonObject { ["filename"] = filename, ["data"] = Convert.ToBase64String(File.ReadAllBytes(path)) })
                : Results.NotFound());

            api.MapGet("stub/state", (HttpContext c) => Results.Json(Locked(c, co => new JsonObject
            {
                ["company"] = CompanyId(c),
                ["plan"] = co.Plan,
                ["machines"] = new JsonArray(_machines.Where(m => m.Value.CompanyId == CompanyId(c)).Select(m => (JsonNode)m.Value.Data.DeepClone()).ToArray()),
                ["registrationlogs"] = new JsonArray(co.RegistrationLogs.Select(l => (JsonNode)l.DeepClone()).ToArray()),
                ["notifications"] = new JsonArray(co.Notifications.Select(n => (JsonNode)n.DeepClone()).ToArray()),
                ["events"] = new JsonArray(co.Events.Select(n => (JsonNode)n.DeepClone()).ToArray())
            })));
            api.MapPut("stub/plan", Task<IResult> (HttpContext c) => Store(c, (co, body) => co.Plan = body["plan"]?.ToString() ?? co.Plan));
            api.MapPut("stub/nickname", Task<IResult> (HttpContext c) => WithMachineId(c, (id, body) =>
            {
                if (!_machines.TryGetValue(id, out var m) || m.CompanyId != CompanyId(c))
                {
                    return Results.NotFound();
                }
                m.Data["nickname"] = body["nickname"]?.DeepClone();
                return Results.Json(new JsonObject { ["machineid"] = id });
            }));
            api.MapPut("stub/hubversion", async Task<IResult> (HttpContext c) =>
            {
                var body = await ReadBody(c.Request);
                SetHubVersion(body?["version"]?.ToString() ?? _options.HubVersion, body?["url"]?.ToString() ?? string.Empty);
                return Results.Json(HubVersion());
            });
        }

        /// <summary>
        /// Sets what connecthubs/versions/ answers (url omitted when empty).
        /// </summary>
        public void SetHubVersion(string version, string url)
        {
            lock (_lock)
            {
                _options.HubVersion = version;
                _options.HubUrl = url;
            }
        }

        private JsonObject HubVersion()
        {
            lock (_lock)
            {
                var entry = new JsonObject { ["version"] = _options.HubVersion };
                if (_options.HubUrl.Length > 0)
                {
                    entry["url"] = _options.HubUrl;
                }
                return entry;
            }
        }

        internal static string CompanyId(HttpContext c) => (string)c.Items["company"]!;

        private T Locked<T>(HttpContext c, Func<Company, T> read)
        {
            lock (_lock)
            {
                var id = CompanyId(c);
                if (!_companies.TryGetValue(id, out var company))
                {
                    company = new Company { Plan = _options.DefaultPlan };
                    _companies[id] = company;
                }
                return read(company);
            }
        }

        /// <summary>
        /// Hands the JSON body to the company's store; {"result": true}, or 400 without a JSON object.
        /// </summary>
        private async Task<IResult> Store(HttpContext c, Action<Company, JsonObject> store)
        {
            if (await ReadBody(c.Request) is not JsonObject body)
            {
                return Results.BadRequest();
            }
            Locked(c, co =>
            {
                store(co, body);
                return true;
            });
            return Results.Json(new JsonObject { ["result"] = true });
        }

        private async Task<IResult> WithMachineId(HttpContext c, Func<string, JsonObject, IResult> handle)
        {
            if (await ReadBody(c.Request) is not JsonObject body || body["machineid"]?.ToString() is not { Length: > 0 } id)
            {
                return Results.BadRequest();
            }
            return Locked(c, _ => handle(id, body));
        }

        private static async Task<JsonObject?> ReadBody(HttpRequest request)
        {
            try
            {
                return await JsonNode.ParseAsync(request.Body) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }

        private JsonArray DllVersions(IEnumerable<string> names)
        {
            return new JsonArray(names.Select(n => DllPath(n) is string path && Version(path) is string version
                ? new JsonObject { ["name"] = n, ["version"] = version }
                : null).OfType<JsonNode>().ToArray());
        }

        private string? DllPath(string name) => FilePath(_options.DllFolder, name);

        /// <summary>
        /// The file of that name in the folder, or null (no folder, no such file, or a name with a path).
        /// </summary>
        private static string? FilePath(string folder, string name)
        {
            if (folder.Length == 0 || name != Path.GetFileName(name))
            {
                return null;
            }
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? path : null;
        }

        private static string? Version(string path)
        {
            try
            {
                return AssemblyName.GetAssemblyName(path).Version?.ToString();
            }
            catch (Exception e) when (e is BadImageFormatException or IOException)
            {
                return null;
            }
        }
    }
}
