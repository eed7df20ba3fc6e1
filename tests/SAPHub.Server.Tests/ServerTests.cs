using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garrodex.YaNco.StandIn;
using Xunit;

namespace SAPHub.Server.Tests;

[Collection("server")]
public class ServerTests(ServerFixture server)
{
    private static readonly string Examples = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Garrodex.YaNco/StandIn/examples");

    /// <summary>
    /// Builds one HR object for HRIDoc. The header carries the employee number and update type. The
    /// three dated segments start at begin and run to 99991231, and the last name is padded to 40
    /// characters before the fixed first name Eva.
    /// </summary>
    private static (string, string, (string, string)[]) Person(string employeeNo, string lastName, string begin = "20240101", string updateType = "U")
        => ("ZP2X_PERSONAL", $"01P {employeeNo}{updateType} ", [
            ("ZHRP2AB_PA", $"{begin}99991231013"),
            ("ZHRP2AE_ORGA", $"{begin}999912311DU100010004711      50000001"),
            ("ZHRP2A_PADRC", $"{begin}99991231{lastName,-40}{"Eva",-40}")]);

    /// <summary>
    /// A list-format result is a plain array, while annotated or paged results wrap the rows in an
    /// object under values; this accepts either and reads one string field from each row.
    /// </summary>
    private static string[] Values(JsonNode result, string field)
        => (result["result"] as JsonArray ?? result["result"]!["values"]!.AsArray()).Select(e => (string)e![field]!).ToArray();

    [Fact]
    public async Task Operations_AreListedByPageAndSortOrder_AndFoundById()
    {
        // Three runs of the same command give three operations created in order, since Run waits
        // for each one to end.
        var ids = new List<string>();
        for (var i = 0; i < 3; i++)
            ids.Add((string)(await server.Run("GetCompanyCodes", new { }))["operationId"]!);

        // Sorting by Created descending with two per page puts the newest two first, ids[2] then
        // ids[1]. The total is bounded only from below because other tests add operations to the
        // shared server.
        var page = JsonNode.Parse(await server.Client.GetStringAsync("/Operations?page=1&take=2&sortBy=Created,desc"))!;
        Assert.Equal((2, 1), ((int)page["pageSize"]!, (int)page["pageNo"]!));
        Assert.True((int)page["totalCount"]! >= 3);
        Assert.Equal(new[] { ids[2], ids[1] }, page["values"]!.AsArray().Select(v => (string)v!["id"]!));

        var operation = JsonNode.Parse(await server.Client.GetStringAsync($"/Operations/{ids[0]}"))!;
        // Status 3 marks an operation that ended successfully; the failing GetCompanyCode case
        // below ends in 2.
        Assert.Equal(3, (int)operation["status"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync($"/Operations/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task Post_CreatesTheOperation_OrRefusesTheRequest()
    {
        var id = Guid.NewGuid();
        // The command name matches regardless of case, and the created operation echoes the id the
        // client chose.
        var created = await server.Client.PostAsJsonAsync("/Operations/getcompanycodes", new { id });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(id.ToString(), (string)JsonNode.Parse(await created.Content.ReadAsStringAsync())!["id"]!);

        // An unknown command or a body without an id is a bad request, and reusing an existing id
        // with a different command is a conflict.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.PostAsJsonAsync("/Operations/NoSuchCommand", new { id = Guid.NewGuid() })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.PostAsJsonAsync("/Operations/GetCompanyCodes", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await server.Client.PostAsJsonAsync("/Operations/GetEmployees", new { id })).StatusCode);
    }

    [Fact]
    public async Task Result_IsMergedOrPaged_InListAndAnnotatedFormat()
    {
        // Creates 101 persons numbered 00003000 to 00003100, all valid from 2030, which is one
        // more than a page of 100.
        var persons = Enumerable.Range(0, 101).Select(i => Person($"{3000 + i:D8}", $"Many{i}", "20300101")).ToArray();
        // Waits until all 101 are stored, so the counts below do not race the import.
        await server.Deliver("many.json", ServerFixture.HRIDoc(persons),
            async () => ServerFixture.Query("SELECT EmployeeNo FROM Employees WHERE EmployeeNo LIKE '00003%'").Count == 101);
        var command = new { validAt = "2030-06-01" };

        // Without a page query the whole result comes back as one list; page 2 holds only the
        // 101st employee and reports the paging totals.
        Assert.Equal(101, Values(await server.Run("GetEmployees", command), "EmployeeNo").Length);
        var page2 = await server.Run("GetEmployees", command, "?page=2");
        Assert.Equal(new[] { "00003100" }, Values(page2, "EmployeeNo"));
        Assert.Equal("""{"totalCount":101,"totalPages":2,"pageSize":100,"pageNo":2}""", page2["paging"]!.ToJsonString());

        // The annotated format names fields in camel case (employeeNo), reports the result type
        // and pages the same way.
        var annotated = await server.Run("GetEmployees", new { validAt = "2030-06-01", acceptedFormat = "Annotated" });
        Assert.Equal(("annotated", "queryResult", 101), ((string)annotated["format"]!, (string)annotated["result"]!["resultType"]!, Values(annotated, "employeeNo").Length));
        Assert.Single(Values(await server.Run("GetEmployees", new { validAt = "2030-06-01", acceptedFormat = "Annotated" }, "?page=2"), "employeeNo"));
    }

    [Fact]
    public async Task HRIDoc_ListsItsPersonsWithTheirOrgUnitsNameInTheLanguageAsked()
    {
        // The wait keys on the German org unit name, which appears once the example file has been
        // applied.
        await server.Deliver("hr.json", File.ReadAllText(Path.Combine(Examples, "hr-persons-orgunit.json")),
            async () => ServerFixture.Query("SELECT Name FROM OrgModelOrgUnitNames").Contains("Vertrieb Nord"));

        // The language asked selects the org unit name: EN gives Sales North for Anna, and DE
        // gives Vertrieb Nord for Jonas.
        var employees = (await server.Run("GetEmployees", new { validAt = "2024-06-01", language = "EN" }))["result"]!.AsArray();
        var anna = employees.Single(e => (string)e!["EmployeeNo"]! == "00001001")!;
        Assert.Equal(("Anna", "Berger", "Sales North"), ((string)anna["FirstName"]!, (string)anna["LastName"]!, (string)anna["OrgUnitName"]!));
        Assert.Contains("00001002", Values(await server.Run("GetEmployees", new { validAt = "2024-06-01" }), "EmployeeNo"));

        var employees2 = await server.Run("GetEmployees2", new { validAt = "2024-06-01", language = "DE", acceptedFormat = "Annotated" });
        var jonas = employees2["result"]!["values"]!.AsArray().Single(e => (string)e!["employeeNo"]! == "00001002")!;
        Assert.Equal(("Vertrieb Nord", "3"), ((string)jonas["orgUnitName"]!, (string)jonas["status"]!));
        // Records are filtered by validity date: at 2023-06-01 employee 00001001 is not listed.
        Assert.DoesNotContain("00001001", Values(await server.Run("GetEmployees", new { validAt = "2023-06-01" }), "EmployeeNo"));
    }

    [Fact]
    public async Task HRIDoc_WithUpdateTypeI_ReplacesThePersonsDatedRecords()
    {
        await server.Deliver("first.json", ServerFixture.HRIDoc(Person("00002001", "Adler")),
            async () => ServerFixture.Query("SELECT LastName FROM EmployeePersonalData WHERE EmployeeNo = '00002001'").Count == 1);
        await server.Deliver("replace.json", ServerFixture.HRIDoc(Person("00002001", "Falke", "20240301", "I")),
            async () => ServerFixture.Query("SELECT LastName FROM EmployeePersonalData WHERE EmployeeNo = '00002001'").SequenceEqual(["Falke"]));

        var employees = await server.Run("GetEmployees", new { validAt = "2024-06-01" });
        Assert.Equal("Falke", (string)employees["result"]!.AsArray().Single(e => (string)e!["EmployeeNo"]! == "00002001")!["LastName"]!);
        // The January record was replaced rather than kept, so the employee no longer appears on
        // 2024-02-01.
        Assert.DoesNotContain("00002001", Values(await server.Run("GetEmployees", new { validAt = "2024-02-01" }), "EmployeeNo"));
    }

    [Fact]
    public async Task HRIDoc_SkipsTestAndOtherPlanVariantRecords_AndAppliesTheRecordsAfterThem()
    {
        // Reuses the person's records under altered headers: the first ends in X instead of a
        // space, and the second begins with 02 instead of 01. Only the third, unaltered object may
        // reach the Employees table.
        var (messageType, _, records) = Person("00004001", "Probe");
        await server.Deliver("skipped.json", ServerFixture.HRIDoc((messageType, "01P 00004001UX", records),
                (messageType, "02P 00004002U ", records), Person("00004003", "Gilt")),
            async () => ServerFixture.Query("SELECT EmployeeNo FROM Employees WHERE EmployeeNo LIKE '00004%'").SequenceEqual(["00004003"]));
    }

    [Fact]
    public async Task MaterialIDoc_AddsItsMaterials()
    {
        // Only material numbers starting with MAT- are counted, so other rows in the table do not
        // affect the check.
        await server.Deliver("materials.json", File.ReadAllText(Path.Combine(Examples, "material-master.json")),
            async () => ServerFixture.Query("SELECT MaterialNo FROM Materials").Count(m => m.StartsWith("MAT-")) == 2);
    }

    [Fact]
    public async Task Swagger_DescribesTheOperations()
    {
        // Checks that the generated document carries the endpoint descriptions and that the UI
        // page is served.
        var description = await server.Client.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("Sends a command and returns new operation", description);
        Assert.Contains("This method returns the result for a given command id.", description);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/swagger/index.html")).StatusCode);
    }

    [Fact]
    public async Task GetCompanyCodes_ListsTheCompanyCodesOfTheStandInsData()
    {
        Assert.Equal(new[] { "1000", "2000", "3000" }, Values(await server.Run("GetCompanyCodes", new { }), "Code"));
    }

    [Fact]
    public async Task GetCompanyCode_ReturnsItsControllingArea_OrFailsForAnUnknownCode()
    {
        var result = await server.Run("GetCompanyCode", new { code = "3000", acceptedFormat = "Annotated" });
        Assert.Equal("""{"prtnr":"3000","bukrs":"3000"}""", result["result"]!["value"]!.ToJsonString());

        // An unknown code still ends the operation, with status 2 and the error message rather
        // than an HTTP error.
        var failed = await server.Run("GetCompanyCode", new { code = "9999" });
        Assert.Equal((2, "Company code 9999 does not exist"), ((int)failed["operationStatus"]!, (string)failed["message"]!));
    }

    [Fact]
    public async Task CreateSAPNotification_CreatesItFromTheFieldsSent_AndCommitsTheFlattenedType()
    {
        var result = (await server.Run("CreateSAPNotification", new
        {
            notificationType = "G0", text = "Pump leaks", longText = "Seal worn",
            partners = new[] { new { partnerRole = "VU", partnerNo = "SAPUSER" } }
        }))["result"]!.AsArray();
        var notification = SapStandIn.FindNotification((string)result.Single()!)!;
        Assert.Equal(("G0", "Pump leaks", false), (notification.Header["NOTIF_TYPE"], notification.Header["SHORT_TEXT"], notification.Committed));
        Assert.Equal("SAPUSER", notification.Tables["NOTIF_PARTNERS_ADD"].Single()["PARTN_NUMB"]);

        // A Z2 notification returns two elements: the first is committed, and the second contains
        // the number in its first entry.
        var flattened = (await server.Run("CreateSAPNotification", new { notificationType = "Z2", text = "Flat" }))["result"]!.AsArray();
        Assert.True(SapStandIn.FindNotification((string)flattened[0]!)!.Committed);
        Assert.Contains((string)flattened[0]!, (string)flattened[1]![0]!);

        // One header task and one task per item give three distinct task indexes across two
        // distinct items.
        var withItems = (await server.Run("CreateSAPNotification", new
        {
            notificationType = "G0", text = "Items", tasks = new[] { new { text = "t" } },
            items = new[] { new { text = "a", tasks = new[] { new { text = "at" } } }, new { text = "b", tasks = new[] { new { text = "bt" } } } }
        }))["result"]!.AsArray();
        var tables = SapStandIn.FindNotification((string)withItems.Single()!)!.Tables;
        Assert.Equal(2, tables["NOTIFITEM_ADD_SEL"].Select(row => row["ITEM_INDEX"]).Distinct().Count());
        Assert.Equal(3, tables["ITEMS_EXT_UPDATE"].Select(row => row["APO_INDEX"]).Distinct().Count());
    }
}
