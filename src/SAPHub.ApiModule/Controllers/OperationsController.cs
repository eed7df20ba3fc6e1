/*
 * Exposes stored operations over HTTP: listing them a page at a time, reading one, starting a new
 * one from a named command, and reading its stored result. Listing and reading go through the
 * OperationModel repository. Creating resolves the command name against command types found by
 * reflection and deserializes the body into that type. It rejects payloads without an id, or with
 * an id already stored, and hands the command to the dispatcher inside a transaction scope that
 * Rebus joins. Results are read page by page from the ResultPageModel repository and merged into
 * one JSON response.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalmeRia.Messages;
using SAPHub.ApiModule.ApiModel;
using SAPHub.StateDb;
using SAPHub.StateDb.Model;
using Swashbuckle.AspNetCore.Annotations;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Rebus.TransactionScopes;
using System.Transactions;
using Garrodex.Rebus.Operations;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Ardalis.Specification;
using System.Text.Json.Nodes;

namespace SAPHub.ApiModule.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class OperationsController : ControllerBase
    {
        /// <summary>
        /// Markdown texts for the Swagger descriptions. They are const because attribute arguments
        /// must be compile-time constants.
        /// </summary>
        public static class SwaggerDocs
        {
            public const string OperationList = 
                """

                This method returns a list of all operations.  

                This endpoint will most likely not available in a final version. 
                Instead a endpoint will be provided that allows to filter by operation status.

                """;

            public const string OperationGet =
                """


                This method returns a single operation.
                Operations currently contains only following fields:  

                - id (a Guid, but on json it will be a string)
                - status of operation


                """;

            public const string OperationCreate =
                """

                This method returns a new operation for a given command.

                The command is identified by given command name. In request body you have to send the command
                as json encoding object. 

                A command must provide at least a field id (guid). 

                **Example command body:**

                ``` json 

                {
                    "id": "EF234769-F572-4DBD-A14A-1EE230194598"
                }

                ```

                Currently following commands are supported:

                **GetCompanyCodes**

                This command gets a list of all company codes in the SAP System. It's just a left over from the SAPHub demo project and useful to quickly verify the connection.

                **CreateSAPNotification**

                This command creates a SAP QM/PM/SM notification.
                Example json body:

                ``` json 

                {
                    "id": "398466CD-CE08-4DCB-9E05-2473898A3B0D",
                    "notificationType": "G0",
                    "codeGroup": "$$OSS001", 
                    "priorityKey": "A",
                    "code": "$$01",    
                    "text": "test",
                    "longText": "Lorem Ipsum is simply dummy text of the printing and typesetting industry. Lorem Ipsum has been the industry's...",
                    "startDateTime": "2022-12-08T02:30:00",
                    "endDateTime": "2022-12-08T02:30:00",
                    "tasks": [
                        { 
                            "codeGroup": "BUILD", 
                            "code": "HEAT",
                            "text": "Test 1",
                            "longText": "Contrary to popular belief, Lorem Ipsum is not simply random text.",
                            "startDateTime": "2022-12-08T02:30:00",
                            "endDateTime": "2022-12-08T02:30:00"
                         }],

                     "partners": [
                         { "partnerRole" : "VU",
                            "partnerNo": "SAPUSER"},
                         { "partnerRole" : "KU",
                            "partnerNo": "SAPUSER"}
                     ]    
                }

                ```

                Some fields are required, some not, but that also depends on the customizing of the notification type. The partner SAPUSER will have to be replaced by a valid SAP username.

                """;
            public const string OperationGetResult =
                """


                This method returns the result for a given command id.

                The result will either be the values retrieved from the command or a error message.

                **Example successful command:**

                ``` json 

                {
                    {"result": [
                        {"Code":"0001","Name":"SAP A.G."},
                        {"Code":"0MB1","Name":"IS-B Musterbank Deutschl."}
                    ],
                    "operationStatus" :3,
                    "operationId": "9a940e17-b0c7-473a-8eb8-9506adfd4420" 
                    }
                }

                ```

                Please note that result is formatted in pascal case - this will be changed in later version to camel case!


                **Example failed command:**

                ``` json 

                {
                    "operationStatus" :2,
                    "operationId": "9a940e17-b0c7-473a-8eb8-9506adfd4420",
                    "message": "Oooh, nooo!!" 
                    }
                }

                ```

                """;
        }

        public static class SwaggerSummary
        {
            public const string OperationList = "Returns a list of all operations";
            public const string OperationGet = "Returns a single operation";
            public const string OperationCreate = "Sends a command and returns new operation";
            public const string OperationGetResult = "Returns operation result";
        }

        /// <summary>
        /// Map from command name to type, shared by every controller instance; the first Post
        /// builds it and later calls reuse it.
        /// </summary>
        private static IDictionary<string, Type> _commandTypes;
        private readonly StateStoreContext _dbContext;
        private readonly IOperationDispatcher _dispatcher;
        /// <summary>
        /// MVC JSON settings, so command bodies are deserialized with the same naming rules as
        /// other request bodies.
        /// </summary>
        private readonly JsonOptions _jsonOptions;
        private readonly IStateStoreRepository<OperationModel> _repository;
        private readonly IStateStoreRepository<ResultPageModel> _pageRepository;

        public OperationsController(IStateStoreRepository<OperationModel> repository,
            IOperationDispatcher dispatcher, StateStoreContext dbContext, IOptions<JsonOptions> jsonOptions,
            IStateStoreRepository<ResultPageModel> pageRepository)
        {
            _repository = repository;
            _dispatcher = dispatcher;
            _dbContext = dbContext;
            _pageRepository = pageRepository;
            _jsonOptions = jsonOptions.Value;
        }

        /// <summary>
        /// Lists operations one page at a time, mapping each stored record to its API shape.
        /// </summary>
        [HttpGet]
        [SwaggerOperation(
            Summary = SwaggerSummary.OperationList,
            Description = SwaggerDocs.OperationList,
            OperationId = "Operation_List")]
        [SwaggerResponse(200, "List result of operations")]
        public async Task<ActionResult<PagedResponse<Operation>>> Get([FromQuery] ListOperationsRequest request)
        {
            // lot of work to omit some json properties...omg MS
            var count = await _repository.CountAsync();
            // Skip is Take times (Page − 1): Page 3 with Take 10 skips 20 rows. The count covers
            // all operations, so TotalPages reflects the whole table. Take is already capped at 50
            // by the request setter.
            var pagedResult = new PagedResponse<OperationModel>(await _repository.ListAsync(
                    new OperationsPaginatedSpec(
                        request.Take
                        * (request.Page - 1),
                        request.Take,
                        request.SortBy)),
                count,
                request.Take,
                request.Page);


            // Re-wraps the page with API models. Passing the same count and page size recomputes
            // the same TotalPages.
            var res = new PagedResponse<Operation>(pagedResult.Values?.Select(x => x.ToApiModel()) ??
                                                   Enumerable.Empty<Operation>(),
                pagedResult.TotalCount,
                pagedResult.PageSize,
                pagedResult.PageNo);

            return Ok(res);
        }

        /// <summary>
        /// Returns 404 when no operation has the id. The route constraint keeps ids that are not
        /// GUIDs from matching this action.
        /// </summary>
        [HttpGet("{id:guid}")]
        [SwaggerOperation(
            Summary = SwaggerSummary.OperationGet,
            Description = SwaggerDocs.OperationGet,
            OperationId = "Operation_Get")]
        [SwaggerResponse(200, "Operation result")]
        [SwaggerResponse(404, "Operation not found")]
        public async Task<ActionResult<Operation>> Get(Guid id)
        {
            var op = await _repository.GetByIdAsync(id);

            if (op == null)
            {
                return NotFound();
            }

            return Ok(op.ToApiModel());
        }

        /// <summary>
        /// Starts an operation for the named command. The steps run in a fixed order: resolve the
        /// type, validate the payload, check for a duplicate id, dispatch, save, then complete the
        /// scope.
        /// </summary>
        [HttpPost("{commandName}")]
        [SwaggerOperation(
            Summary = SwaggerSummary.OperationCreate,
            Description = SwaggerDocs.OperationCreate,
            OperationId = "Operation_Create")]
        [SwaggerResponse(201, "Created operation")]
        [SwaggerResponse(400, "Invalid request")]
        [SwaggerResponse(409, "Operation with this Id already exists")]
        public async Task<ActionResult<Operation>> Post(string commandName, [FromBody] JsonElement commandJson)
        {
            using TransactionScope ta = new TransactionScope(TransactionScopeOption.Required,
                TransactionScopeAsyncFlowOption.Enabled);

            // Enlists Rebus in the ambient transaction, so messages the dispatcher sends go out
            // only when the scope completes. Every early return below disposes the scope without
            // completing it, so nothing is sent.
            ta.EnlistRebus();

            if (_commandTypes == null)
            {
                // Only exported types from the assembly of CalmeRiaCommand that carry
                // CalmeRiaCommandAttribute count. The key is the attribute Name, or the type name
                // without "Command", lowercased. Two types with the same key make ToDictionary
                // throw.
                _commandTypes = typeof(CalmeRiaCommand).Assembly.GetExportedTypes()
                    .Select(t => (Type: t, Attribute: t.GetCustomAttribute<CalmeRiaCommandAttribute>()))
                    .Where(x => x.Attribute is not null)
                    .Select(x => (Name: x.Attribute?.Name ?? x.Type.Name.Replace("Command", ""), Type: x.Type))
                    .ToDictionary(x => x.Name.ToLowerInvariant(), x => x.Type);
            }

            // Both the stored keys and the route value are lowercased, so route values that differ
            // only in case resolve to the same type.
            if (!_commandTypes.TryGetValue(commandName.ToLowerInvariant(), out var commandType))
            {
                return BadRequest("invalid command name");
            }

            // The cast yields null when the payload deserializes to a type that is not a
            // CalmeRiaCommand.
            var command =
                JsonSerializer.Deserialize(commandJson, commandType, _jsonOptions.JsonSerializerOptions) as CalmeRiaCommand;

            // A missing id or Guid.Empty is rejected as 400, because the id is looked up as the
            // operation key below.
            if (command == null || command.Id.GetValueOrDefault() == default)
            {
                return BadRequest("invalid command payload");
            }

            // When the context has no Operations set, the request ends with a 500 problem
            // response.
            if (_dbContext.Operations is null)
            {
                return Problem($"No database connection");
            }

            // An existing record with the command's id yields 409, so resending a command with the
            // same id starts nothing new.
            var op = await _dbContext.Operations.FindAsync(command.Id);

            if (op is not null)
            {
                return Conflict();
            }

            // StartNew must return the state store's Operation type, whose Model is mapped into
            // the response. A null or any other result type is reported as a 500 problem.
            if (await
                    _dispatcher.StartNew(command) is not SAPHub.StateDb.Workflows.Operation newOp)
            {
                return Problem($"Failed to create command");
            }

            // Saves what this context tracks inside the same transaction scope as the send, before
            // the scope is completed.
            await _dbContext.SaveChangesAsync();

            ta.Complete();

            // Returns 201 with an empty location; the body holds only the id and status.
            return Created("", newOp.Model.ToApiModel());
        }

        /// <summary>
        /// Gathers an operation's stored result pages into one response. Without page, pages 1 to
        /// TotalResultPages are read in turn and merged. With page, only that page is returned,
        /// together with Paging figures.
        /// </summary>
        [HttpGet("{operationId}/result")]
        [SwaggerOperation(
            Summary = SwaggerSummary.OperationGetResult,
            Description = SwaggerDocs.OperationGetResult,
            OperationId = "Operation_GetResult")]
        [SwaggerResponse(200, "Operation result")]
        [SwaggerResponse(404, "Operation not found")]
        public async Task<ActionResult<OperationResult>> GetResult(Guid operationId, [FromQuery] int? page = null)
        {
            var opModel = await _repository.GetByIdAsync(operationId);
            if (opModel == null)
            {
                return NotFound();
            }

            // Format is "annotated" for the annotated format and "list" for every other format.
            var opResult = new OperationResult
                { Message = opModel.StatusMessage, OperationId = operationId, OperationStatus = opModel.Status , Format = opModel.AcceptedFormat == AcceptedFormat.Annotated ? "annotated" : "list"};
            
            // List format starts from an empty array so that pages can be appended. Annotated
            // format leaves Result null until the first page is read.
            if(opModel.AcceptedFormat is not AcceptedFormat.Annotated)
            {
                opResult.Result = new JsonArray();
            }
            
            // Starts at the requested page, or at 1. A page above TotalResultPages skips the loop,
            // which leaves Result an empty array or null while Paging is still filled.
            for (int i = page ?? 1; i <= opModel.TotalResultPages; i++)
            {

                var pageModel = await _pageRepository.SingleOrDefaultAsync(
                    new StateDb.Specifications.ResultSpecifications.GetResultPage(operationId, i));

                // A missing page ends the merge, so pages after a gap are not read.
                if (pageModel == null)
                {
                    break;
                }

                // Each page is stored as JSON text and parsed afresh here.
                var pageResult = JsonNode.Parse(pageModel.ResultData);
                

                if (opModel.AcceptedFormat is AcceptedFormat.Annotated)
                {
                    if (opResult.Result == null)
                    {
                        // The first annotated page becomes the whole result, including its
                        // properties other than values.
                        opResult.Result = pageResult;
                    }
                    else if (opModel.ResultDataType is SAPHub.Results.ResultType.ListResult or SAPHub.Results.ResultType.QueryResult &&
                             opResult.Result.AsObject().TryGetPropertyValue("values", out var valueResults) &&
                             valueResults != null)
                    {
                        // Later pages of list or query results contribute only their values items,
                        // which are appended to the first page's values array. For other result
                        // types, or when that array is absent or null, later pages are dropped.
                        var values = pageResult?["values"]?.AsArray() ?? new JsonArray();
                        foreach (var item in values)
                        {
                            // Each item is re-parsed from its JSON text because a JsonNode that
                            // already has a parent cannot be added to another array; adding it
                            // directly would throw InvalidOperationException.
                            valueResults.AsArray().Add( JsonNode.Parse(item?.ToJsonString() ?? "{}"));
                        }
                    }
                }
                else
                {
                    // List-format pages are arrays whose items are appended in page order; a page
                    // holding JSON null adds nothing.
                    var vals = pageResult?.AsArray() ?? new JsonArray();

                    foreach (var item in vals)
                    {
                        opResult.Result?.AsArray().Add( JsonNode.Parse(item?.ToJsonString() ?? "{}")); // fake clone
                    }
                }

                if (page != null)
                {
                    // if page is filter, result will be for one page
                    break;
                }
            }

            if (page != null)
            {
                // if page is filter, add pageing result
                opResult.Paging = new ResultPaging
                {
                    PageSize = opModel.ResultPageSize,
                    TotalCount = opModel.TotalResultCount,
                    TotalPages = opModel.TotalResultPages,
                    PageNo = (int)page
                };
            }

            return Ok(opResult);
        }
    }
}
