/*
 * Runs an RFC server as a hosted background service that receives IDoc records from SAP and hands
 * them to a scoped transaction manager. ExecuteAsync reads RFC options from configuration, fills
 * in derived entries, then builds and starts the server with a transactional handler, a runtime
 * settings factory, one function handler and state and error listeners. It then waits until the
 * host stops it and shuts the server down. Each incoming call goes through OnSyncSAPIDocs. The
 * isConnectionBroken flag carries state between state-change callbacks.
 */
using System;
using System.Threading.Tasks;
using LanguageExt;
using LanguageExt.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using CalmeRia.Messages;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using System.Collections.Generic;
using System.Threading;


using Garrodex.YaNco;
using Garrodex.YaNco.Live;
using Garrodex.YaNco.TypeMapping;
using static LanguageExt.Prelude;
using static System.Array;
using static System.StringComparison;


namespace SAPHub.ConnectorModule.IDocs;

public partial class SAPIDocServer : BackgroundService
{
    private readonly Container container;
    private readonly IConfiguration configuration;
    private readonly ILogger<SAPIDocServer> logger;
    private readonly Garrodex.YaNco.ITransactionalRfcHandler<SAPRfcRuntime> transactionalRfcHandler;
    private readonly Garrodex.YaNco.ILogger sapLogger;
    private readonly IOptions<SAPConnectorOptions> options;
    /// <summary>
    /// Only OnServerStateChange writes this; it is true from the first Broken state until a Running
    /// state follows.
    /// </summary>
    private bool isConnectionBroken;

    public SAPIDocServer(Container container,
        IConfiguration configuration,
        ILogger<SAPIDocServer> logger,
        Garrodex.YaNco.ILogger sapLogger,
        Garrodex.YaNco.ITransactionalRfcHandler<SAPRfcRuntime> transactionalRfcHandler,
        IOptions<SAPConnectorOptions> options)
    {
        this.container = container;
        this.configuration = configuration;
        this.logger = logger;
        this.transactionalRfcHandler = transactionalRfcHandler;
        this.options = options;
        this.sapLogger = sapLogger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {


        var rfcOptions = options.Value.GetRfcConfiguration(configuration);


        // If this entry is missing or blank, no server is started and the background service
        // simply ends.
        if(!rfcOptions.TryGetValue(StringResolver.ars(-650161680), out var serverReceiver) ||
           string.IsNullOrWhiteSpace(serverReceiver))
        {
            logger.LogInformation("SAP Server not configured for {SysId}", options.Value.SysId);
            return;
        }

        // Only when the first key is absent and both other keys are present: Add cannot hit a
        // duplicate because the check just found the key absent, while TryAdd keeps any value
        // already configured for its key.
        if (!rfcOptions.TryGetValue(StringResolver.ars(-650162092), out _) &&
            rfcOptions.TryGetValue(StringResolver.ars(-650162105), out var gatewayHost) &&
            rfcOptions.TryGetValue(StringResolver.ars(-650162054), out var serviceNumber))
        {
            rfcOptions.Add(StringResolver.ars(-650162092), gatewayHost);
            rfcOptions.TryAdd(StringResolver.ars(-650162066), StringResolver.ars(-650162079) + serviceNumber);
        }

        // TryAdd sets this entry only when configuration did not supply one.
        rfcOptions.TryAdd(StringResolver.ars(-650162155), StringResolver.ars(-650162171));

        // StartOrException throws if the server cannot start, so the wait below is skipped and the
        // exception leaves ExecuteAsync; the using disposes the server when the method exits.
        using var server = await new ServerBuilder(rfcOptions)
            .WithTransactionalRfc(transactionalRfcHandler)
            .ConfigureRuntime(ConfigureRuntime)
            .WithClientConnection(rfcOptions, ConfigureConnection)
            .WithServerStateListener(OnServerStateChange)
            .WithServerErrorListener(OnServerError)
            .Build()
            .StartOrException();


        logger.LogInformation("SAP Server started for {SysId}", options.Value.SysId);

        try
        {
            // An infinite delay has no timeout, so this returns only when the host cancels
            // stoppingToken.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            // just catch that exception to do you own finishing consideration
        }

        // ToEither turns a stop failure into a value that is discarded, so the stopped message is
        // logged either way.
        await server.Stop().ToEither();

        logger.LogInformation("SAP Server stopped for {SysId}", options.Value.SysId);




    }


    /// <summary>
    /// Builds the effect for one call: records are read with ReadIDocRecords, then
    /// ProcessIDocRecords gets the function, a transaction manager resolved from a new async scope,
    /// and the input; NoReply sends nothing back.
    /// </summary>
    private Aff<SAPRfcRuntime, Unit> OnSyncSAPIDocs(CalledFunction<SAPRfcRuntime> function)
    {
        using (var scope = AsyncScopedLifestyle.BeginScope(container))
        {
            var transactionManager = scope.GetInstance<ISAPTransactionManager>();

            return function
                .Input(ReadIDocRecords)
                .Process(input => ProcessIDocRecords(function, transactionManager, input))
                .NoReply();
        }
    }

    private void ConfigureRuntime(RfcRuntimeConfigurer<SAPRfcRuntime> builder)
    {
        builder.UseSettingsFactory(GetSapRuntimeSettings);
        builder.ConfigureOptions(ConfigureRuntimeOptions);
    }

    private void ConfigureRuntimeOptions(RfcRuntimeOptions options)
    {
    }

    /// <summary>
    /// The logger argument is ignored; the injected sapLogger is passed on instead.
    /// </summary>
    private SAPRfcRuntimeSettings GetSapRuntimeSettings(Garrodex.YaNco.ILogger logger, IFieldMapper fieldMapper,
        RfcRuntimeOptions options)
    {
        return new SAPRfcRuntimeSettings(sapLogger, fieldMapper, options);
    }

    private void ConfigureConnection(RfcServerClientConfigurer<SAPRfcRuntime> connectionBuilder)
    {
        // OnSyncSAPIDocs is the only function handler registered, under the name resolved here.
        connectionBuilder.WithFunctionHandler(StringResolver.ars(-650161928), OnSyncSAPIDocs);
    }

    private void OnServerStateChange(RfcServerStateChange stateChange)
    {
        logger.LogDebug(StringResolver.ars(-650162024), stateChange.OldState, stateChange.NewState);

        // isConnectionBroken is set on the first Broken state, so the error is logged once per
        // outage and later Broken states log only at debug level.
        if (stateChange.NewState == RfcServerState.Broken && !isConnectionBroken)
        {
            logger.LogError(StringResolver.ars(-650160289));
            isConnectionBroken = true;
            return;
        }

        if (stateChange.NewState == RfcServerState.Broken && isConnectionBroken)
        {
            logger.LogDebug(StringResolver.ars(-650160356));
            return;
        }

        // A restart after an outage returns here without clearing the flag, so the later Running
        // state still reports recovery.
        if (stateChange.NewState == RfcServerState.Starting && stateChange.OldState == RfcServerState.Broken)
        {
            logger.LogDebug(StringResolver.ars(-650160170));
            return;
        }


        // Example sequence: Broken logs an error, a second Broken and Starting log at debug,
        // Running logs recovery and clears the flag so the next outage is reported again.
        if (stateChange.NewState == RfcServerState.Running && isConnectionBroken)
        {
            logger.LogInformation(StringResolver.ars(-650160155));
            isConnectionBroken = false;
        }
    }

    /// <summary>
    /// Errors are only logged with their key and message; they do not change isConnectionBroken.
    /// </summary>
    private void OnServerError(ConnectionAttributes attrs, RfcErrorInfo errorInfo)
    {
        logger.LogError(StringResolver.ars(-650160554), errorInfo.Key, errorInfo.Message);
    }
}
