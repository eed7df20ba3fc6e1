// Stand-in for the SAP system, which cannot be had here: written for this project's callers; the replacement RFC library
// runs its calls against it. It computes from its input and from the data file that the settings name.
using System.Collections.Concurrent;
using LanguageExt;
using Newtonsoft.Json.Linq;
using static LanguageExt.Prelude;

namespace Garrodex.YaNco.StandIn;

/// <summary>
/// The in-process SAP stand-in, one per data file. Settings keys: standin_data (data file: company codes, structure layouts,
/// first notification number), standin_idocs (folder the RFC server delivers IDoc files from), standin_poll_ms (poll
/// interval, default 1000, 0 = no polling). Relative paths are taken from the program's folder when they exist there,
/// else from the current directory.
/// </summary>
public sealed class SapStandIn
{
    public const string DataFileKey = "standin_data", IDocFolderKey = "standin_idocs", PollIntervalKey = "standin_poll_ms";

    private static readonly ConcurrentDictionary<string, SapStandIn> Instances = new();
    private static readonly List<IDocDeliveryResult> DeliveryLog = new();

    private readonly List<Dictionary<string, string>> _companies;
    private readonly Dictionary<string, (string Name, int Length)[]> _layouts;
    private readonly Dictionary<string, Func<string, DataContainer, Either<RfcError, Unit>>> _functions;
    private readonly ConcurrentDictionary<string, StandInNotification> _notifications = new();
    private long _lastNotificationNo;

    private SapStandIn(string dataFile)
    {
        var json = JObject.Parse(File.ReadAllText(dataFile));
        _companies = (json["CompanyCodes"] as JArray ?? new JArray()).OfType<JObject>()
            .Select(c => c.Properties().ToDictionary(p => p.Name, p => (string)p.Value)).ToList();
        _layouts = (json["Structures"] as JObject ?? new JObject()).Properties().ToDictionary(s => s.Name,
            s => ((JObject)s.Value).Properties().Select(f => (f.Name, (int)f.Value)).ToArray());
        _lastNotificationNo = ((long?)json["FirstNotificationNo"] ?? 10000000) - 1;
        _functions = new()
        {
            ["BAPI_COMPANYCODE_GETLIST"] = (_, f) => GetCompanyCodes(f),
            ["BAPI_COMPANYCODE_GETDETAIL"] = (_, f) => GetCompanyCode(f),
            ["ZMCF_SD_MIGO_SHD_AUFNR"] = CreateNotification,
            ["BAPI_TRANSACTION_COMMIT"] = Commit
        };
    }

    public static Either<RfcError, SapStandIn> For(IReadOnlyDictionary<string, string> settings)
    {
        var path = settings.TryGetValue(DataFileKey, out var file) && !string.IsNullOrWhiteSpace(file) ? ResolvePath(file) : null;
        if (path == null || !File.Exists(path))
            return new RfcError(RfcRc.RFC_COMMUNICATION_FAILURE, path == null
                ? $"No SAP system configured: setting '{DataFileKey}' is missing" : $"SAP stand-in data file {path} not found");
        try { return Instances.GetOrAdd(path, p => new SapStandIn(p)); }
        catch (Exception e) when (e is Newtonsoft.Json.JsonException or IOException or InvalidCastException or FormatException)
        {
            return new RfcError(RfcRc.RFC_COMMUNICATION_FAILURE, $"SAP stand-in data file {path} cannot be read: {e.Message}");
        }
    }

    internal static string ResolvePath(string path)
    {
        var besideProgram = Path.Combine(AppContext.BaseDirectory, path);
        return Path.IsPathRooted(path) || !(File.Exists(besideProgram) || Directory.Exists(besideProgram)) ? Path.GetFullPath(path) : besideProgram;
    }

    /// <summary>A notification that ZMCF_SD_MIGO_SHD_AUFNR created on any stand-in, by its number (null if none).</summary>
    public static StandInNotification FindNotification(string number) =>
        Instances.Values.Select(s => s._notifications.GetValueOrDefault(number ?? "")).FirstOrDefault(n => n != null);

    /// <summary>Waits for the latest delivery of the file with this name (e.g. "hr.json"); null after the timeout.</summary>
    public static async Task<IDocDeliveryResult> WaitForDeliveryAsync(string fileName, TimeSpan timeout)
    {
        for (var until = DateTime.UtcNow + timeout; ; await Task.Delay(100))
            if (LastDelivery(fileName) is { } found) return found;
            else if (DateTime.UtcNow > until) return null;
    }

    private static IDocDeliveryResult LastDelivery(string fileName)
    {
        lock (DeliveryLog) return DeliveryLog.LastOrDefault(d => d.File == fileName);
    }

    internal static void Record(IDocDeliveryResult result)
    {
        lock (DeliveryLog) DeliveryLog.Add(result);
    }

    internal Either<RfcError, IReadOnlyList<(string Name, int Length)>> Layout(string typeName) =>
        _layouts.TryGetValue(typeName ?? "", out var layout)
            ? Right<RfcError, IReadOnlyList<(string Name, int Length)>>(layout)
            : new RfcError(RfcRc.RFC_NOT_FOUND, $"Structure {typeName} is not known");

    internal bool KnowsFunction(string name) => _functions.ContainsKey(name ?? "");

    internal Either<RfcError, Unit> Invoke(string session, DataContainer f)
    {
        lock (_functions) return _functions[f.Name](session, f);
    }

    private Either<RfcError, Unit> GetCompanyCodes(DataContainer f)
    {
        var list = f.TableOf("COMPANYCODE_LIST");
        list.RowList.Clear();
        foreach (var company in _companies)
        {
            var row = list.Row();
            foreach (var field in new[] { "COMP_CODE", "COMP_NAME" }) row.Fields[field] = company.GetValueOrDefault(field, "");
        }
        return unit;
    }

    private Either<RfcError, Unit> GetCompanyCode(DataContainer f)
    {
        var code = f.Text("COMPANYCODEID");
        var company = _companies.FirstOrDefault(c => c.GetValueOrDefault("COMP_CODE") == code);
        if (company == null) return new RfcError(RfcRc.RFC_ABAP_EXCEPTION, $"Company code {code} does not exist");
        foreach (var (field, value) in company) f.Structure("COMPANYCODE_DETAIL").Fields[field] = value;
        return unit;
    }

    private Either<RfcError, Unit> CreateNotification(string session, DataContainer f)
    {
        var header = f.Structure("NOTIFHEADER_EXPORT");
        if (header.Text("NOTIF_TYPE").Length == 0) return new RfcError(RfcRc.RFC_ABAP_EXCEPTION, "Notification type is missing");
        static Dictionary<string, string> Copy(DataContainer c) => c.Fields.ToDictionary(kv => kv.Key, kv => kv.Value?.TrimEnd());
        var number = (++_lastNotificationNo).ToString("D12");
        _notifications[number] = new StandInNotification(number, Copy(header), f.Tables.Values.ToDictionary(t => t.Name, t => t.RowList.Select(Copy).ToList()))
            { Session = session };
        header.Fields["NOTIF_NO"] = number;
        return unit;
    }

    private Either<RfcError, Unit> Commit(string session, DataContainer f)
    {
        var pending = _notifications.Values.Where(n => n.Session == session && !n.Committed).OrderBy(n => n.Number).ToList();
        pending.ForEach(n => n.Committed = true);
        var result = f.Structure("RETURN");
        result.Fields["TYPE"] = "S";
        result.Fields["MESSAGE"] = pending.Count == 0 ? "No pending changes to commit"
            : $"Committed notification(s) {string.Join(", ", pending.Select(n => n.Number))}" + (f.Text("WAIT") == "X" ? "; update completed" : "");
        return unit;
    }
}

/// <summary>A notification the stand-in created: header fields and table rows as sent, and whether it was committed.</summary>
public sealed record StandInNotification(string Number, Dictionary<string, string> Header, Dictionary<string, List<Dictionary<string, string>>> Tables)
{
    internal string Session { get; init; }
    public bool Committed { get; internal set; }
}

/// <summary>The outcome of delivering one IDoc file: Succeeded means committed; Error is the first failure's message.</summary>
public record IDocDeliveryResult(string File, string TransactionId, bool Succeeded, string Error);
