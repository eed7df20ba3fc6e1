// Stand-in for the SAP system (no SAP system can be had here): written for this project's callers; the replacement RFC
// library runs its calls against it. It computes from its input and from the data file that the settings name.
using System.Collections.Concurrent;
using LanguageExt;
using Newtonsoft.Json.Linq;
using static LanguageExt.Prelude;

namespace Garrodex.YaNco.StandIn;

/// <summary>
/// The in-process SAP stand-in, one per data file. Settings keys: standin_data (data file: company codes, structure
/// layouts), standin_idocs (folder the RFC server delivers IDoc files from), standin_poll_ms (poll interval, 0 = no polling).
/// Relative paths are taken from the program's folder when they exist there, else from the current directory.
/// </summary>
public sealed class SapStandIn
{
    public const string DataFileKey = "standin_data";
    public const string IDocFolderKey = "standin_idocs";
    public const string PollIntervalKey = "standin_poll_ms";

    private static readonly ConcurrentDictionary<string, SapStandIn> Instances = new();
    private static readonly List<StandInRfcServer> RunningServers = new();
    private static readonly List<IDocDeliveryResult> DeliveryLog = new();

    private readonly List<Dictionary<string, string>> _companies;
    private readonly Dictionary<string, (string Name, int Length)[]> _layouts;
    private readonly ConcurrentDictionary<string, StandInNotification> _notifications = new();
    private long _lastNotificationNo;

    private SapStandIn(string dataFile)
    {
        DataFile = dataFile;
        var json = JObject.Parse(File.ReadAllText(dataFile));
        _companies = (json["CompanyCodes"] as JArray ?? new JArray()).OfType<JObject>()
            .Select(c => c.Properties().ToDictionary(p => p.Name, p => (string)p.Value)).ToList();
        _layouts = (json["Structures"] as JObject ?? new JObject()).Properties().ToDictionary(s => s.Name,
            s => ((JObject)s.Value).Properties().Select(f => (f.Name, (int)f.Value)).ToArray());
        _lastNotificationNo = ((long?)json["FirstNotificationNo"] ?? 10000000) - 1;
    }

    public string DataFile { get; }
    public IReadOnlyCollection<StandInNotification> Notifications => _notifications.Values.ToList();

    public static Either<RfcError, SapStandIn> For(IReadOnlyDictionary<string, string> settings)
    {
        if (!settings.TryGetValue(DataFileKey, out var file) || string.IsNullOrWhiteSpace(file))
            return new RfcError(RfcRc.RFC_COMMUNICATION_FAILURE, $"No SAP system configured: setting '{DataFileKey}' is missing");
        var path = ResolvePath(file);
        if (!File.Exists(path))
            return new RfcError(RfcRc.RFC_COMMUNICATION_FAILURE, $"SAP stand-in data file {path} not found");
        try
        {
            return Instances.GetOrAdd(path, p => new SapStandIn(p));
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException or IOException or InvalidCastException or FormatException)
        {
            return new RfcError(RfcRc.RFC_COMMUNICATION_FAILURE, $"SAP stand-in data file {path} cannot be read: {e.Message}");
        }
    }

    internal static string ResolvePath(string path)
    {
        if (Path.IsPathRooted(path)) return path;
        var besideProgram = Path.Combine(AppContext.BaseDirectory, path);
        return File.Exists(besideProgram) || Directory.Exists(besideProgram) ? besideProgram : Path.GetFullPath(path);
    }

    /// <summary>A notification created by ZMCF_SD_MIGO_SHD_AUFNR on any stand-in, by its number.</summary>
    public static StandInNotification FindNotification(string number) =>
        Instances.Values.Select(s => s._notifications.TryGetValue(number ?? "", out var n) ? n : null).FirstOrDefault(n => n != null);

    /// <summary>The running RFC servers (started with ServerBuilder against a stand-in).</summary>
    public static IReadOnlyList<StandInRfcServer> Servers { get { lock (RunningServers) return RunningServers.ToList(); } }

    /// <summary>Every IDoc file delivery so far, in order.</summary>
    public static IReadOnlyList<IDocDeliveryResult> Deliveries { get { lock (DeliveryLog) return DeliveryLog.ToList(); } }

    /// <summary>Delivers the waiting files of every running server now; returns the deliveries that finished meanwhile (a poll's included).</summary>
    public static async Task<IReadOnlyList<IDocDeliveryResult>> DeliverNowAsync()
    {
        int start;
        lock (DeliveryLog) start = DeliveryLog.Count;
        foreach (var server in Servers) await server.DeliverPendingAsync();
        return Deliveries.Skip(start).ToList();
    }

    /// <summary>Waits for the latest delivery of the named file (name only, e.g. "hr.json"); null after the timeout.</summary>
    public static async Task<IDocDeliveryResult> WaitForDeliveryAsync(string fileName, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var found = Deliveries.LastOrDefault(d => d.File == fileName);
            if (found != null || DateTime.UtcNow > until) return found;
            await Task.Delay(100);
        }
    }

    internal static void Register(StandInRfcServer server, bool running)
    {
        lock (RunningServers)
            if (running) RunningServers.Add(server);
            else RunningServers.Remove(server);
    }

    internal static void Record(IDocDeliveryResult result)
    {
        lock (DeliveryLog) DeliveryLog.Add(result);
    }

    internal Either<RfcError, IReadOnlyList<(string Name, int Length)>> Layout(string typeName) =>
        _layouts.TryGetValue(typeName ?? "", out var layout)
            ? Right<RfcError, IReadOnlyList<(string Name, int Length)>>(layout)
            : new RfcError(RfcRc.RFC_NOT_FOUND, $"Structure {typeName} is not known");

    internal bool KnowsFunction(string name) => name is "BAPI_COMPANYCODE_GETLIST" or "BAPI_COMPANYCODE_GETDETAIL"
        or "ZMCF_SD_MIGO_SHD_AUFNR" or "BAPI_TRANSACTION_COMMIT";

    internal Either<RfcError, Unit> Invoke(string session, DataContainer f)
    {
        lock (_notifications)
            return f.Name switch
            {
                "BAPI_COMPANYCODE_GETLIST" => GetCompanyCodes(f),
                "BAPI_COMPANYCODE_GETDETAIL" => GetCompanyCode(f),
                "ZMCF_SD_MIGO_SHD_AUFNR" => CreateNotification(session, f),
                "BAPI_TRANSACTION_COMMIT" => Commit(session, f),
                _ => new RfcError(RfcRc.RFC_NOT_FOUND, $"Function module {f.Name} not found")
            };
    }

    private Either<RfcError, Unit> GetCompanyCodes(DataContainer f)
    {
        var list = f.TableOf("COMPANYCODE_LIST");
        list.RowList.Clear();
        foreach (var company in _companies)
        {
            var row = list.Row();
            row.Fields["COMP_CODE"] = company.GetValueOrDefault("COMP_CODE", "");
            row.Fields["COMP_NAME"] = company.GetValueOrDefault("COMP_NAME", "");
        }
        return unit;
    }

    private Either<RfcError, Unit> GetCompanyCode(DataContainer f)
    {
        var code = f.Text("COMPANYCODEID");
        var company = _companies.FirstOrDefault(c => c.GetValueOrDefault("COMP_CODE") == code);
        if (company == null)
            return new RfcError(RfcRc.RFC_ABAP_EXCEPTION, $"Company code {code} does not exist");
        var detail = f.Structure("COMPANYCODE_DETAIL");
        foreach (var (field, value) in company) detail.Fields[field] = value;
        return unit;
    }

    private Either<RfcError, Unit> CreateNotification(string session, DataContainer f)
    {
        var header = f.Structure("NOTIFHEADER_EXPORT");
        if (header.Text("NOTIF_TYPE").Length == 0)
            return new RfcError(RfcRc.RFC_ABAP_EXCEPTION, "Notification type is missing");
        var number = (++_lastNotificationNo).ToString("D12");
        static Dictionary<string, string> Copy(DataContainer c) => c.Fields.ToDictionary(kv => kv.Key, kv => kv.Value?.TrimEnd());
        var tables = f.Tables.Values.ToDictionary(t => t.Name,
            t => (IReadOnlyList<IReadOnlyDictionary<string, string>>)t.RowList.Select(Copy).ToList());
        _notifications[number] = new StandInNotification(number, session, Copy(header), tables);
        header.Fields["NOTIF_NO"] = number;
        return unit;
    }

    private Either<RfcError, Unit> Commit(string session, DataContainer f)
    {
        var pending = _notifications.Values.Where(n => n.Session == session && !n.Committed).OrderBy(n => n.Number).ToList();
        pending.ForEach(n => n.Committed = true);
        var result = f.Structure("RETURN");
        result.Fields["TYPE"] = "S";
        result.Fields["MESSAGE"] = pending.Count == 0
            ? "No pending changes to commit"
            : $"Committed notification(s) {string.Join(", ", pending.Select(n => n.Number))}"
              + (f.Text("WAIT") == "X" ? "; update completed" : "");
        return unit;
    }
}

/// <summary>A notification the stand-in created: the header and table rows as sent, and whether it was committed.</summary>
public sealed class StandInNotification
{
    internal StandInNotification(string number, string session, IReadOnlyDictionary<string, string> header,
        IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>> tables)
    {
        Number = number;
        Session = session;
        Header = header;
        Tables = tables;
    }

    public string Number { get; }
    internal string Session { get; }
    public IReadOnlyDictionary<string, string> Header { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>> Tables { get; }
    public bool Committed { get; internal set; }
}

/// <summary>The outcome of delivering one IDoc file. Succeeded means committed; Error holds the first failure's message.</summary>
public record IDocDeliveryResult(string File, string TransactionId, bool Succeeded, string Error);
