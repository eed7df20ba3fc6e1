using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garrodex.YaNco.StandIn;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace SAPHub.Server.Tests;

/// <summary>
/// The SAPHub server as Program builds it, on a free port of 127.0.0.1, with the SAP stand-in
/// delivering IDoc files from a folder of its own.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private IHost _host = null!;
    public HttpClient Client { get; private set; } = null!;
    public string IDocFolder { get; } = Directory.CreateTempSubdirectory("saphub-idocs").FullName;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _host = Program.CreateHostBuilder([$"--Api:Urls=http://127.0.0.1:{port}",
            $"--SAPSystems:RFC:standin_idocs={IDocFolder}", "--SAPSystems:RFC:standin_poll_ms=200"]).Build();
        await _host.StartAsync();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }

    /// <summary>Sends a command and returns the operation's result once it has ended.</summary>
    public async Task<JsonNode> Run(string command, object body, string query = "")
    {
        var id = Guid.NewGuid();
        var json = JsonSerializer.SerializeToNode(body)!.AsObject();
        json["id"] = id;
        (await Client.PostAsJsonAsync($"/Operations/{command}", json)).EnsureSuccessStatusCode();
        for (var i = 0; i < 100; i++)
        {
            var result = JsonNode.Parse(await Client.GetStringAsync($"/Operations/{id}/result{query}"))!;
            if ((int)result["operationStatus"]! is 2 or 3)
                return result;
            await Task.Delay(100);
        }
        throw new TimeoutException($"{command} did not end");
    }

    /// <summary>Waits until the stand-in has delivered the IDoc file and the check holds.</summary>
    public async Task Deliver(string name, string iDocFile, Func<Task<bool>> applied)
    {
        File.WriteAllText(Path.Combine(IDocFolder, name + ".tmp"), iDocFile);
        File.Move(Path.Combine(IDocFolder, name + ".tmp"), Path.Combine(IDocFolder, name));
        Assert.True((await SapStandIn.WaitForDeliveryAsync(name, TimeSpan.FromSeconds(20)))?.Succeeded);
        for (var i = 0; i < 100 && !await applied(); i++)
            await Task.Delay(100);
        Assert.True(await applied());
    }

    /// <summary>Reads the application database of the running server.</summary>
    public static List<string> Query(string sql)
    {
        using var connection = new SqliteConnection("Data Source=appdb;Mode=Memory;Cache=Shared");
        connection.Open();
        using var reader = new SqliteCommand(sql, connection).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        return rows;
    }

    /// <summary>An HR IDoc file: one IDoc per object, its E1PLOGI header with the dated segments below.</summary>
    public static string HRIDoc(params (string MessageType, string Header, (string Segment, string Data)[] Records)[] objects)
        => JsonSerializer.Serialize(new
        {
            IDOC_CONTROL_REC_40 = objects.Select((o, i) => new { DOCNUM = $"{i + 1:D16}", MESTYP = o.MessageType, IDOCTYP = o.MessageType + "01" }),
            IDOC_DATA_REC_40 = objects.SelectMany((o, i) => o.Records.Prepend(("E1PLOGI", o.Header)).Select((r, n) => new
            {
                DOCNUM = $"{i + 1:D16}", SEGNAM = r.Item1, SEGNUM = $"{n + 1:D6}", PSGNUM = n == 0 ? "000000" : "000001", SDATA = r.Item2
            }))
        });
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
