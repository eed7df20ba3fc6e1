/*
 * Base class for bus handlers that run a command and reply with its rows. Handle calls the
 * subclass's HandleOperation, serializes a successful row array into a ResultResponse and sends it
 * to the vNext queue inside a workflow step. An error result, or an exception, is reported as a
 * failed task through FailTask.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garrodex.Rebus.Operations;
using LanguageExt;
using Newtonsoft.Json;
using CalmeRia.Messages;
using Rebus.Bus;
using Rebus.DataBus;
using Rebus.Handlers;

namespace SAPHub.ConnectorModule
{
    public abstract class OperationHandler<T> : IHandleMessages<OperationTask<T>> where T : CalmeRiaCommand,  new()
    {
        private readonly IBus _bus;
        
        protected OperationHandler(IBus bus)
        {
            _bus = bus;
        }
        public Task Handle(OperationTask<T> message)
        {
            try
            {
                // An exception thrown while HandleOperation builds its result is caught below and
                // reported as ErrorData carrying the exception's message.
                EitherAsync<LanguageExt.Common.Error, object[]> result = HandleOperation(message.Command);
                return result.MatchAsync(async data =>
               {
                   var resultMessage = new Messages.ResultResponse();

                   using var ms = new System.IO.MemoryStream();
                   await using var writer = new System.IO.StreamWriter(ms);
                   var jtw = new JsonTextWriter(writer);
                   // Every row is written. With 1000 or fewer rows the bytes travel inline in
                   // Result; for 1001 rows or more an attachment is created instead.
                   for (int i = 0; i < data.Length; i++)
                   {
                       jtw.WriteRawValue(JsonConvert.SerializeObject(data[i]));
                   }

                   // Flushes the JSON writer and its StreamWriter into ms, so the buffered bytes
                   // are present in the attachment or in Result.
                   await jtw.FlushAsync();
                   // Rewinds so that the attachment is read from the first byte, while ToArray
                   // below ignores the position.
                   ms.Seek(0, System.IO.SeekOrigin.Begin);

                   if (data.Length > 1000)
                   {
                       var attachment = await _bus.GetDataBus().CreateAttachment(ms);
                       resultMessage.Attachment = attachment;
                   }

                   if (resultMessage.Attachment == null)
                   {
                       resultMessage.Result = ms.ToArray();
                   }

                   await _bus.Advanced.Routing.Send("vNext",
                       Garrodex.Rebus.Operations.Workflow.WorkflowStep.Create(new BusResultsReceived {Result = resultMessage}));
               }, error => _bus.FailTask(message, error.Message));

            }
            catch (Exception e)
            {
                return _bus.FailTask(message, new Garrodex.Rebus.Operations.ErrorData {ErrorMessage = e.Message});

            }
        }

        /// <summary>
        /// Subclasses return the rows to send, or an error that fails the task.
        /// </summary>
        public abstract EitherAsync<LanguageExt.Common.Error, object[]> HandleOperation(T command);
    }
}
