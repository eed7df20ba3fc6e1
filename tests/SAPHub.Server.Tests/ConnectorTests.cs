/*
 * Unit tests that run without a server and cover three connector pieces: module registration from
 * configuration, grouping IDoc data records under their control records, and the transactional RFC
 * handler's answers as a transaction moves through check, commit, confirm and rollback. Each test
 * builds its own inputs in memory, so no test depends on another's state.
 */
using Garrodex.YaNco;
using Garrodex.YaNco.Live;
using LanguageExt;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SAPHub.ConnectorModule;
using SAPHub.ConnectorModule.IDocs;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using Xunit;

namespace SAPHub.Server.Tests;

public class ConnectorTests
{
    /// <summary>
    /// Builds an in-memory configuration from the key/value pairs, hands its mapping section and
    /// its SAPSystems:RFC section to the registration, and returns the module types it yields; any
    /// exception from the registration reaches the caller unchanged.
    /// </summary>
    private static Type[] Modules(params (string Key, string Value)[] settings)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value))).Build();
        return new Container().RegisterSAPConnectorModules(configuration.GetSection("SAPHub:SAPSystemsMapping"),
            configuration.GetSection("SAPSystems:RFC"), true).ToArray();
    }

    [Fact]
    public void ConnectorFactory_YieldsOneModulePerMappedSystem_AndRefusesBadMappings()
    {
        // A system mapped under RFC with a sysId and two roles gives exactly one module; the roles
        // are written in mixed case, erp and HCM, and are still accepted.
        Assert.Single(Modules(("SAPHub:SAPSystemsMapping:RFC:sysId", "NPL"), ("SAPHub:SAPSystemsMapping:RFC:roles", "erp,HCM")));

        // Each bad mapping must throw, and only a fragment of the message is checked: a mapping
        // key other than RFC is not found, and a mapping without sysId names the missing key.
        Assert.Contains("not found", Assert.Throws<Exception>(() => Modules(("SAPHub:SAPSystemsMapping:OTHER:sysId", "NPL"))).Message);
        Assert.Contains("[sysId]", Assert.Throws<Exception>(() => Modules(("SAPHub:SAPSystemsMapping:RFC:roles", "ERP"))).Message);
        // Roles are checked one by one: BW is not a known role, and ERP given twice is refused as
        // a duplicate rather than merged.
        Assert.Contains("unknown role 'BW", Assert.Throws<Exception>(() =>
            Modules(("SAPHub:SAPSystemsMapping:RFC:sysId", "NPL"), ("SAPHub:SAPSystemsMapping:RFC:roles", "ERP,BW"))).Message);
        Assert.Contains("duplicate role 'ERP", Assert.Throws<Exception>(() =>
            Modules(("SAPHub:SAPSystemsMapping:RFC:sysId", "NPL"), ("SAPHub:SAPSystemsMapping:RFC:roles", "ERP,ERP"))).Message);
    }

    [Fact]
    public void IDocRecord_ParsesRootsAndChildren_AndMarksAControlRecordWithoutData()
    {
        // Only IDoc 1 has data records, so IDoc 2 covers a control record with no data.
        var controls = new[] { new IDocControlRecord("1", "MATMAS", "MATMAS05"), new IDocControlRecord("2", "MATMAS", "MATMAS05") };
        // Segments 1 and 2 hang under parent 0 and form the roots, 3 hangs under 1 and 4 under 3,
        // which gives a chain three levels deep.
        var data = new[]
        {
            new IDocDataRecord("1", "ROOT", 1, 0, "a"), new IDocDataRecord("1", "ROOT", 2, 0, "b"),
            new IDocDataRecord("1", "CHILD", 3, 1, "c"), new IDocDataRecord("1", "GRANDCHILD", 4, 3, "d")
        };

        var iDocs = IDocRecord.ParseIDocs(controls, data).ToArray();

        // GetSegmentsOfParent returns direct children only: parent 0 gives 1 and 2, and parent 1
        // gives 3. The walk below 0 also reaches 3 and 4, and segment 2 has no children.
        Assert.Equal(new[] { 1, 2 }, iDocs[0].GetSegmentsOfParent(0).Map(s => s.SegmentNumber));
        Assert.Equal(new[] { 3 }, iDocs[0].GetSegmentsOfParent(1).Map(s => s.SegmentNumber));
        Assert.Equal(new[] { 1, 2, 3, 4 }, iDocs[0].GetSegmentsBelowParent(0).Map(s => s.SegmentNumber));
        Assert.Empty(iDocs[0].GetSegmentsOfParent(2));
        // A control record without matching data yields an error record at its own position in the
        // output.
        Assert.Equal("Data IDocs with id=2 does not exist.", Assert.IsType<ErrorIDocRecord>(iDocs[1]).ErrorMessage);
    }

    [Fact]
    public async Task TransactionalRfcHandler_AnswersEachStepByTheTransactionsState()
    {
        await using var container = new Container { Options = { DefaultScopedLifestyle = new AsyncScopedLifestyle() } };
        var transactions = new InMemorySAPTransactionManager();
        var queue = new InMemoryIDocProcessingQueue();
        container.RegisterInstance<ISAPTransactionManager>(transactions);
        container.RegisterInstance<IIDocProcessingQueue>(queue);
        var handler = new SimpleInjectorTransactionalRfcHandler(NullLogger<SimpleInjectorTransactionalRfcHandler>.Instance, container);
        var runtime = SAPRfcRuntime.New(null!);
        // Counts only an RFC_OK result as success; a failed effect counts as false, the same as
        // any other return code.
        bool Ok(Eff<SAPRfcRuntime, RfcRc> step) => step.Run(runtime).Match(rc => rc == RfcRc.RFC_OK, _ => false);

        // A repeated check of the same id is accepted, but a commit is refused while the
        // transaction has not reached AwaitingCommit.
        Assert.True(Ok(handler.OnCheck(null!, "T1")));
        Assert.True(Ok(handler.OnCheck(null!, "T1")));
        Assert.False(Ok(handler.OnCommit(null!, "T1")));

        // The test does the IDoc processing's part by hand: it attaches extracted data and moves
        // the state itself, because no IDoc arrives here.
        var transaction = transactions.GetTransaction("T1").Run().ThrowIfFail();
        transaction.AddExtractedData(new ExtractedIDocData("MaterialMaster", ["MAT-1"]));
        transaction.State = TransactionState.AwaitingCommit;
        // Commit succeeds, succeeds again when repeated, and puts the extracted records on the
        // queue.
        Assert.True(Ok(handler.OnCommit(null!, "T1")));
        Assert.True(Ok(handler.OnCommit(null!, "T1")));
        Assert.Equal(["MAT-1"], (await queue.DequeueAsync(CancellationToken.None)).Records);

        // Confirm succeeds even for an id that was never checked, while rollback of an unknown id
        // fails; once confirmed, T1 can no longer be committed.
        Assert.True(Ok(handler.OnConfirm(null!, "T1")));
        Assert.True(Ok(handler.OnConfirm(null!, "unknown")));
        Assert.False(Ok(handler.OnCommit(null!, "T1")));
        Assert.False(Ok(handler.OnRollback(null!, "unknown")));

        // A rollback from AwaitingCommit succeeds and leaves T2 unable to commit.
        Assert.True(Ok(handler.OnCheck(null!, "T2")));
        transactions.GetTransaction("T2").Run().ThrowIfFail().State = TransactionState.AwaitingCommit;
        Assert.True(Ok(handler.OnRollback(null!, "T2")));
        Assert.False(Ok(handler.OnCommit(null!, "T2")));
    }
}
