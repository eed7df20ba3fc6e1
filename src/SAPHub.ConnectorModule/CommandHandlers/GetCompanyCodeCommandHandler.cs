/*
 * Handles a company-code detail request by calling BAPI_COMPANYCODE_GETDETAIL through the injected
 * RFC context, passing the command's Code and turning the returned COMPANYCODE_DETAIL structure
 * into one anonymous row. A failure of the call or of a field read becomes the Left side, and a
 * success is wrapped in a SingleResult named companyCode.
 */
using System.Linq;
using Garrodex.YaNco;
using LanguageExt;
using CalmeRia.Messages;
using CalmeRia.Messages.OrgModels;
using SAPHub.MessageBus;
using Rebus.Bus;
using static Garrodex.YaNco.FunctionalFunctionsExtensions;

namespace SAPHub.ConnectorModule.CommandHandlers
{
    public class GetCompanyCodeCommandHandler: OperationHandler<GetCompanyCodeCommand, SingleResult<object>, object>
    {
        private readonly IRfcContext _rfcContext;

        public GetCompanyCodeCommandHandler(IOperationContext context, IRfcContext rfcContext) : base(context)
        {
            _rfcContext = rfcContext;
        }

        /// <summary>
        /// Reads the detail structure of one company code. The result is a single result holding
        /// the controlling area and the company code.
        /// </summary>
        public override EitherAsync<LanguageExt.Common.Error, SingleResult<object>> HandleOperation(GetCompanyCodeCommand message, CancellationToken cancellationToken)
        {
            // The first callback fills the input field before the call, and the second reads the
            // output after the call returns.
            return _rfcContext
                .CallFunction("BAPI_COMPANYCODE_GETDETAIL",
                    function => function.SetField("COMPANYCODEID", message.Code), function =>
                        function.MapStructure("COMPANYCODE_DETAIL", detailStructure =>
                        {
                            // Both GetField reads must succeed, because if either one fails the
                            // query yields that error and no row is built.
                            return from prtnr in detailStructure.GetField<string>("CO_AREA")
                                from bukrs in detailStructure.GetField<string>("COMP_CODE")
                                select new object[]
                                {
                                    new {prtnr, bukrs}
                                };
                        }))
                .MapLeft(e=>e.Error)
                .Map(d => new SingleResult<object>("companyCode", d.Single()));
        }

    }
}
