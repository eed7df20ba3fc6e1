/*
 * Creates a notification in SAP from a CreateSAPNotification message by calling the remote
 * function ZMCF_SD_MIGO_SHD_AUFNR over an RFC context. HandleOperation numbers the items, header
 * tasks and item tasks, and breaks all long texts into lines of at most 132 characters. It then
 * reads configuration to pick one of two call layouts for the notification type. The flattened
 * layout also commits the SAP transaction afterwards and adds the commit message to its result.
 * Both layouts return the new notification number inside a ListResult named "notification", and
 * any RFC error becomes a single Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebus.Bus;
using LanguageExt;
using LanguageExt.Common;
using Garrodex.YaNco;
using Microsoft.Extensions.Configuration;
using SAPHub.ConnectorModule.Settings;
using SAPHub.MessageBus;
using SAPHub.Results;

namespace SAPHub.ConnectorModule.CommandHandlers
{
    /// <summary>
    /// Handles one CreateSAPNotification operation per call. It keeps no state between calls apart
    /// from the injected RFC context and configuration.
    /// </summary>
    public class CreateSAPNotificationCommandHandler : OperationHandler<CalmeRia.Messages.Notifications.CreateSAPNotification, ListResult<object>, object>
    {
        private readonly IRfcContext rfcContext;
        private readonly IConfiguration configuration;
        public CreateSAPNotificationCommandHandler(IOperationContext context, IRfcContext rfcContext, IConfiguration configuration)
            : base(context)
        {
            this.rfcContext = rfcContext;
            this.configuration = configuration;
        }

        /// <summary>
        /// Splits text into pieces by whole words, starting a new piece when adding the next word
        /// would pass pieceSize. A word longer than pieceSize is never cut and becomes a piece of
        /// its own. Empty or all-whitespace text yields no pieces. Example with pieceSize 10 and
        /// "alpha beta gamma": the pieces are " alpha ", "beta " and "gamma". The first piece
        /// starts with a space because the first word is joined to an empty string with a
        /// separator.
        /// </summary>
        private static IEnumerable<string> DevideToPieces(string longText, int pieceSize)
        {
            var tempString = string.Empty;
            var pieces = new List<string>();
            // The zero-width lookbehind splits after each whitespace character, so each word keeps
            // its trailing whitespace. Runs of whitespace leave empty or blank entries, which the
            // filter then drops.
            var regex = new System.Text.RegularExpressions.Regex(@"(?<=\s+)");
            var wordList = regex.Split(longText).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

            foreach (var word in wordList)
            {
                // The length check on the current piece keeps the first word from flushing an
                // empty piece, even when that word alone is longer than pieceSize.
                if (tempString.Length > 0 && (tempString + " " + word).Length > pieceSize)
                {
                    pieces.Add(tempString);
                    tempString = word;
                    continue;
                }

                tempString = tempString + " " + word;
            }

            // Keeps the last, unfinished piece, which the loop never flushes.
            if (tempString.Length > 0)
                pieces.Add(tempString);
            return pieces;
        }
        /// <summary>
        /// Builds numbered tuples and the text lines, then hands them to the layout chosen for the
        /// notification type. A null Items, Tasks or LongText counts as empty. Any notification
        /// type without a "flattened" setting in configuration takes the default layout.
        /// </summary>
        public override EitherAsync<Error, ListResult<object>> HandleOperation(CalmeRia.Messages.Notifications.CreateSAPNotification message, CancellationToken cancellationToken)
        {
            // Both counters are shared and incremented inside the lambdas. i runs across items,
            // header tasks and then item tasks. j runs across items and header tasks, then starts
            // again for item tasks. Example with two items, where the first has one task, plus one
            // header task: the items get (1,1) and (2,2), the header task (3,3), and the item task
            // (4,1). ToArray assigns each number once, so enumerating again does not change them.
            var i = 0;
            var j = 0;
            var items = (message.Items ?? Array.Empty<CalmeRia.Messages.Notifications.SAPNotificationItem>()).Map(item =>
                    (i: ++i, j: ++j, item: item))
                .ToArray();

            var tasks =
                (message.Tasks ?? Array.Empty<CalmeRia.Messages.Notifications.SAPNotificationTask>()).Map(task => (i: ++i, j: ++j, task: task)).ToArray();
            // Restarts j so that tasks nested under items are counted from 1. i is not reset.
            j = 0;
            var itemsTasks = items
                .Map(item => (item.item.Tasks ?? Array.Empty<CalmeRia.Messages.Notifications.SAPNotificationTask>()).Map(task => (i: ++i, j: ++j, task: task)).ToArray())
                .ToArray()
                .Flatten();

            // Every text line, whether from the header, an item or a task, is sent with level "0"
            // and item index "0". The lines are told apart only by their order.
            var headerTexts = DevideToPieces(message.LongText ?? string.Empty, 132)
                .Select(x => (level: "0", itemIndex: "0", textLine: x));

            var itemTexts =
                items
                    .SelectMany(item => DevideToPieces(item.item.LongText ?? string.Empty, 132)
                        .Select(text => (level: "0", itemIndex: "0", textLine: text)));

            var taskTexts =
                tasks.Append(itemsTasks)
                    .SelectMany(task => DevideToPieces(task.task.LongText ?? string.Empty, 132)
                        .Select(text => (level: "0", itemIndex: "0", textLine: text)));

            // The order of text lines is header text, then item texts, then header task texts,
            // then item task texts.
            var longTexts = headerTexts.Append(itemTexts).Append(taskTexts);

            switch (GetExtensionFormat(message.NotificationType))
            {
                case ExtensionDataFormat.Default:
                    return CreateSapNotificationWithAppendStructure(message, longTexts, items, tasks, itemsTasks)
                        .Map(values => new ListResult<object>("notification", values));
                case ExtensionDataFormat.Flattened:
                    return CreateSapNotificationWithFlattenedStructure(message, longTexts, items, tasks, itemsTasks)
                        .Map(values => new ListResult<object>("notification", values));
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private EitherAsync<Error, object[]> CreateSapNotificationWithAppendStructure(
            CalmeRia.Messages.Notifications.CreateSAPNotification message,
            IEnumerable<(string level, string itemIndex, string textLine)> longTexts,
            (int i, int j, CalmeRia.Messages.Notifications.SAPNotificationItem item)[] items,
            (int i, int j, CalmeRia.Messages.Notifications.SAPNotificationTask task)[] tasks,
            (int i, int j, CalmeRia.Messages.Notifications.SAPNotificationTask task)[] itemTasks)
        {
            // Makes a single RFC call that fills the header structure and four tables. Header
            // tasks and item tasks share the ITEMS_EXT_UPDATE table, with INT_CNT set to j and
            // APO_INDEX set to i. Null partners are skipped. Only NOTIF_NO is read back from
            // NOTIFHEADER_EXPORT and is returned as a one-element array. Any failure is rewrapped
            // with the prefix "Error calling function:".
            return rfcContext
                .CallFunction("ZMCF_SD_MIGO_SHD_AUFNR",
                    f => f
                        .SetStructure("NOTIFHEADER_EXPORT", s => s
                            .SetField("NOTIF_TYPE", message.NotificationType)
                            .SetField("SHORT_TEXT", message.Text)
                            .SetField("SALES_ORG", message.SalesOrganisation)
                            .SetField("DISTR_CHAN", message.DistributionChannel)
                            .SetField("DIVISION", message.AuthorizationGroup)
                            .SetField("NOTIF_DATE", message.NotificationDate)
                            .SetField("ORDERTYPE", message.OrderType)
                            .SetField("DESIRED_CUSTOMER", message.CustomerUnion)
                            .SetField("RECPN_PARTNER", message.PlaceOfServiceProcurement)
                            .SetField("EXTERNAL_REFERENCE_NO", message.CustomerReference)
                            .SetField("CUSTOMER", message.CustomerUnion))
                        .SetTable(
                            "ITEMS_EXT_UPDATE",
                            tasks.Append(itemTasks),
                            (s, task) => CreateTask(s, task.task, task.j, task.i))
                        .SetTable(
                            "NOTIFITEM_ADD_SEL",
                            items,
                            (s, item) =>
                                from refDocSet in s.SetField("REF_DOC", item.item.PlaceOfServiceProcurement)
                                from shortTextSet in s.SetField("SHORT_TEXT", item.item.Text)
                                from longTextsSet in s.SetField("LONG_TEXTS", item.item.ObligationGroup)
                                from levelSet in s.SetField("LEVEL", 2)
                                from itemIndexSet in s.SetField("ITEM_INDEX", item.j)
                                select s)
                        .SetTable(
                            "NOTIF_PARTNERS_ADD",
                            (message.Partners ?? Array.Empty<CalmeRia.Messages.Notifications.SAPNotificationPartner>())
                                .Where(partner => partner != null),
                            (s, partner) => s
                                .SetField("PARTNER_ROLE", partner.PartnerRole)
                                .SetField("PARTN_NUMB", partner.PartnerNo))
                        .SetTable(
                            "NOTIF_TEXTS",
                            longTexts,
                            (s, lt) => s
                                .SetField("TEXT_LINE", lt.textLine)
                                .SetField("LEVEL", lt.level)
                                .SetField("ITEM_INDEX", lt.itemIndex)),
                    f => from function in f
                         from header in f.MapStructure("NOTIFHEADER_EXPORT", s =>
                             from number in s.GetField<string>("NOTIF_NO")
                             select new { Number = number })
                         select new object[] { header.Number })
                .MapLeft(e => Error.New($"Error calling function: {e.Message}"));
        }

        /// <summary>
        /// Uses the same header and tables as the append layout, but sets fields in a different
        /// order and adds LANGUP "D" to each partner row. After the create call succeeds, Bind runs
        /// BAPI_TRANSACTION_COMMIT with WAIT "X". If the create call fails, the commit is never
        /// attempted.
        /// </summary>
        private EitherAsync<Error, object[]> CreateSapNotificationWithFlattenedStructure(
            CalmeRia.Messages.Notifications.CreateSAPNotification message,
            IEnumerable<(string level, string itemIndex, string textLine)> longTexts,
            (int i, int j, CalmeRia.Messages.Notifications.SAPNotificationItem item)[] items,
            (int i, int j, CalmeRia.Messages.Notifications.SAPNotificationTask task)[] tasks,
            (int i, int j, CalmeRia.Messages.Notifications.SAPNotificationTask task)[] itemTasks)
        {
            // The result is the notification number followed by the commit result. The commit
            // result is an array that holds the MESSAGE field of the RETURN structure. An error in
            // either call leaves through the same MapLeft prefix.
            return rfcContext
                .CallFunction("ZMCF_SD_MIGO_SHD_AUFNR",
                    f => f
                        .SetStructure("NOTIFHEADER_EXPORT", s => s
                            .SetField("NOTIF_TYPE", message.NotificationType)
                            .SetField("SHORT_TEXT", message.Text)
                            .SetField("SALES_ORG", message.SalesOrganisation)
                            .SetField("DISTR_CHAN", message.DistributionChannel)
                            .SetField("DIVISION", message.AuthorizationGroup)
                            .SetField("NOTIF_DATE", message.NotificationDate)
                            .SetField("ORDERTYPE", message.OrderType)
                            .SetField("DESIRED_CUSTOMER", message.CustomerUnion)
                            .SetField("RECPN_PARTNER", message.PlaceOfServiceProcurement)
                            .SetField("EXTERNAL_REFERENCE_NO", message.CustomerReference)
                            .SetField("CUSTOMER", message.CustomerUnion))
                        .SetTable(
                            "ITEMS_EXT_UPDATE",
                            tasks.Append(itemTasks),
                            (s, task) => CreateFlattenedTask(s, task.task, task.i, task.j))
                        .SetTable(
                            "NOTIFITEM_ADD_SEL",
                            items,
                            (s, item) =>
                                from levelSet in s.SetField("LEVEL", 2)
                                from itemIndexSet in s.SetField("ITEM_INDEX", item.j)
                                from refDocSet in s.SetField("REF_DOC", item.item.PlaceOfServiceProcurement)
                                from shortTextSet in s.SetField("SHORT_TEXT", item.item.Text)
                                from longTextsSet in s.SetField("LONG_TEXTS", item.item.ObligationGroup)
                                select s)
                        .SetTable(
                            "NOTIF_PARTNERS_ADD",
                            (message.Partners ?? Array.Empty<CalmeRia.Messages.Notifications.SAPNotificationPartner>())
                                .Where(partner => partner != null),
                            (s, partner) => s
                                .SetField("PARTNER_ROLE", partner.PartnerRole)
                                .SetField("PARTN_NUMB", partner.PartnerNo)
                                .SetField("LANGUP", "D"))
                        .SetTable(
                            "NOTIF_TEXTS",
                            longTexts,
                            (s, lt) => s
                                .SetField("LEVEL", lt.level)
                                .SetField("ITEM_INDEX", lt.itemIndex)
                                .SetField("TEXT_LINE", lt.textLine)),
                    f => from function in f
                         from header in f.MapStructure("NOTIFHEADER_EXPORT", s =>
                             from number in s.GetField<string>("NOTIF_NO")
                             select new { Number = number })
                         select header.Number)
                .Bind(notificationNo => rfcContext
                    .CallFunction("BAPI_TRANSACTION_COMMIT",
                        f => f.SetField("WAIT", "X"),
                        f => from function in f
                             from result in f.MapStructure("RETURN", s =>
                                 from returnMessage in s.GetField<string>("MESSAGE")
                                 select new object[] { returnMessage })
                             select result)
                    .Map(commitReturn => new object[] { notificationNo, commitReturn }))
                .MapLeft(e => Error.New($"Error calling function: {e.Message}"));
        }

        /// <summary>
        /// Binds the "Api" configuration section into a new ApiSettings on each call, so it reads
        /// the current configuration every time. It then finds the first NotificationType whose
        /// Name matches exactly, which is case-sensitive.
        /// </summary>
        private ExtensionDataFormat GetExtensionFormat(string notificationType)
        {
            // A message without a notification type cannot match any setting, so it takes the
            // default layout.
            if (notificationType == null) return ExtensionDataFormat.Default;

            var apiSettings = new ApiSettings();
            configuration.GetSection("Api").Bind(apiSettings);

            var setting = (apiSettings.NotificationTypes ?? Array.Empty<NotificationType>())
                            .FirstOrDefault(s => s.Name == notificationType);

            if (setting == null)
                return ExtensionDataFormat.Default;

            // The ExtensionDataFormat setting is compared without regard to case. A null value or
            // any text other than "flattened" falls back to Default.
            return (setting.ExtensionDataFormat?.ToLowerInvariant()) == "flattened"
                ? ExtensionDataFormat.Flattened
                : ExtensionDataFormat.Default;
        }

        /// <summary>
        /// Sets the task fields in sequence through the Either query, stopping at the first
        /// RfcError. Callers pass j as counter and i as index, so INT_CNT receives j and APO_INDEX
        /// receives i.
        /// </summary>
        private static Either<RfcError, Either<RfcError, IStructure>> CreateTask(
            Either<RfcError, IStructure> structure,
            CalmeRia.Messages.Notifications.SAPNotificationTask task, int counter, int index)
        {
            return from counterSet in structure.SetField("INT_CNT", counter)
                   from indexSet in structure.SetField("APO_INDEX", index)
                   from obligationSet in structure.SetField("obligation", task.ObligationGroup)
                   from dateIdSet in structure.SetField("TERMID", task.DateId)
                   from startSet in structure.SetField("STARTTIME", task.StartDateTime)
                   from endSet in structure.SetField("ENDTIME", task.EndDateTime)
                   from completionSet in structure.SetField("COMPLETETIME", task.StilCompletionDateTime)
                   from doneSet in structure.SetField("DONEINDICATOR", task.CompletionIndicator)
                   select structure;
        }

        /// <summary>
        /// The parameter order is swapped compared with CreateTask, but the caller also passes i
        /// then j. As a result, APO_INDEX still gets i and INT_CNT still gets j. The only real
        /// difference is that APO_INDEX is set first.
        /// </summary>
        private static Either<RfcError, Either<RfcError, IStructure>> CreateFlattenedTask(
            Either<RfcError, IStructure> structure,
            CalmeRia.Messages.Notifications.SAPNotificationTask task, int index, int counter)
        {
            return from indexSet in structure.SetField("APO_INDEX", index)
                   from counterSet in structure.SetField("INT_CNT", counter)
                   from obligationSet in structure.SetField("obligation", task.ObligationGroup)
                   from dateIdSet in structure.SetField("TERMID", task.DateId)
                   from startSet in structure.SetField("STARTTIME", task.StartDateTime)
                   from endSet in structure.SetField("ENDTIME", task.EndDateTime)
                   from completionSet in structure.SetField("COMPLETETIME", task.StilCompletionDateTime)
                   from doneSet in structure.SetField("DONEINDICATOR", task.CompletionIndicator)
                   select structure;
        }

        /// <summary>
        /// Selects which RFC call layout HandleOperation uses. GetExtensionFormat returns only
        /// these two values.
        /// </summary>
        private enum ExtensionDataFormat
        {
            Default,
            Flattened
        }
    }
}
