/*
 * Lists company codes by calling BAPI_COMPANYCODE_GETLIST with no input fields set and mapping
 * each COMPANYCODE_LIST row into a CompanyCodeData. The rows come back as a ListResult named
 * companyCodeList, and any error from the call or a field read becomes the Left side.
 */
using System.Linq;
using Garrodex.YaNco;
using LanguageExt;
using CalmeRia.Messages;
using CalmeRia.Messages.OrgModels;
using SAPHub.MessageBus;
using SAPHub.Results;
using Rebus.Bus;
using static Garrodex.YaNco.FunctionalFunctionsExtensions;

namespace SAPHub.ConnectorModule.CommandHandlers
{
    public class GetCompanyCodesCommandHandler: OperationHandler<GetCompanyCodesCommand, ListResult<CompanyCodeData>, CompanyCodeData>
    {
        private readonly IRfcContext _rfcContext;

        public GetCompanyCodesCommandHandler(IOperationContext context, IRfcContext rfcContext) : base(context)
        {
            _rfcContext = rfcContext;
        }

        public override EitherAsync<LanguageExt.Common.Error, ListResult<CompanyCodeData>> HandleOperation(GetCompanyCodesCommand message, CancellationToken cancellationToken)
        {
            return _rfcContext
                .CallFunction("BAPI_COMPANYCODE_GETLIST",
                    function =>
                    {
                        // Every row needs both COMP_CODE and COMP_NAME, so one failed field read
                        // fails the whole table mapping and no partial list is returned.
                        return function.MapTable("COMPANYCODE_LIST", row =>
                            from code in row.GetField<string>("COMP_CODE")
                            from name in row.GetField<string>("COMP_NAME")
                            select new CompanyCodeData { Code = code, Name = name });
                    })
                .MapLeft(e => e.Error)
                .Map(d => new ListResult<CompanyCodeData>("companyCodeList", d));
        }
    }
}
