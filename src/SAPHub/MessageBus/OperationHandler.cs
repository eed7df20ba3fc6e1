/*
 * Runs the command carried in an OperationTask<T> and reports the outcome. A subclass does the
 * work in HandleOperation. A successful result is serialized through IResultSerializer into a
 * data-bus attachment, and the attachment's id goes out in a ResultResponse deferred to the task's
 * response queue. A Left result or any exception fails the task through ITaskMessaging instead.
 * The bus, message context, task messaging and serializer all come from the IOperationContext
 * given to the constructor.
 */
using Garrodex.Rebus.Operations;
using LanguageExt;
using LanguageExt.Common;
using CalmeRia.Messages;
using Rebus.Bus;
using Rebus.Extensions;
using Rebus.Handlers;
using Rebus.Pipeline;
using SAPHub.Messages;
using SAPHub.Results;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace SAPHub.MessageBus
{
    public abstract class OperationHandler<T, TResultType, TResult> : IHandleMessages<OperationTask<T>>
      where T : CalmeRiaCommand, new()
      where TResultType : IResult<TResult>
    {
        private readonly ITaskMessaging _taskMessaging;
        private readonly IBus _bus;
        private readonly IMessageContext _messageContext;
        private readonly IResultSerializer _resultSerializer;
        protected OperationHandler(IOperationContext context)
        {
            _bus = context.Bus;
            _taskMessaging = context.TaskMessaging;
            _messageContext = context.MessageContext;
            _resultSerializer = context.ResultSerializer;
        }
        public async Task Handle(OperationTask<T> message)
        {
            try
            {
                // This token is passed to both the operation and the serializer, so cancelling the
                // message's handling reaches both of them.
                var taskCancellationToken = _messageContext.GetCancellationToken();
                // Only a successful result with a non-empty response queue name sends anything. A
                // missing queue name ends the handling silently.
                var handlerResult = await HandleOperation(message.Command, taskCancellationToken).MatchAsync(async (result) =>
                {
                    if (string.IsNullOrEmpty(message.ResponseQueueName) == false)
                    {
                        using (var databusResult = new MemoryStream())
                        {
                            await _resultSerializer.SerializeAsync(message.Command, databusResult, result, taskCancellationToken);
                            // The serializer leaves the stream at its end. Rewinding it makes the
                            // data bus copy the whole result into the attachment rather than
                            // nothing.
                            databusResult.Position = 0;
                            var dataBusAttachment = await _bus.Advanced.DataBus.CreateAttachment(databusResult);
                            // The response is deferred by one second rather than sent at once.
                            await _bus.Advanced.Routing.Defer(message.ResponseQueueName, TimeSpan.FromSeconds(1), new ResultResponse
                            {
                                AttachmentId = dataBusAttachment.Id,
                                ResultObjectType = result.ResultObjectType,
                                ResultType = result.ResultType,
                                AcceptedFormat = message.Command.AcceptedFormat ?? AcceptedFormat.List
                            });
                        }
                    }
                }, async (error) => await _taskMessaging.FailTask(message, error.Message, null));
            }
            catch(Exception e)
            {
                // This catches failures of the operation, the serialization, the attachment, the
                // deferral and the error branch's own failure report. The exception is not
                // rethrown, so Rebus counts the message as handled and does not retry it.
                await _taskMessaging.FailTask(message, new ErrorData() { ErrorMessage = e.Message });
            }
        }

        /// <summary>
        /// A Left carries the message the task fails with; a Right is the result that is serialized
        /// and sent back.
        /// </summary>
        public abstract EitherAsync<Error, TResultType> HandleOperation(T command, CancellationToken cancellationToken);
    }
}
