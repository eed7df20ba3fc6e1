/*
 * Request and response shapes of the operations API, plus the query that pages stored operations.
 * The controller turns the Page and Take of ListOperationsRequest into a skip count for
 * OperationsPaginatedSpec, which adds ordering, Skip and Take on OperationModel. ToApiModel
 * reduces a stored record to the Id and Status that clients see.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ardalis.Specification;
using Garrodex.Rebus.Operations;
using CalmeRia.Messages;
using SAPHub.StateDb;
using SAPHub.StateDb.Model;
using SAPHub.StateDb.Specifications;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SAPHub.ApiModule.ApiModel
{
    /// <summary>
    /// Query parameters of the operation list. Only the upper bound of Take is enforced, so zero or
    /// negative Page and Take values pass through unchanged.
    /// </summary>
    public class ListOperationsRequest
    {
        private const int MaxPageSize = 50;
        private int _pageSize = 10;
        public int Page { get; set; } = 1;

        public int Take
        {
            get => _pageSize;
            // Values above 50 are clamped: setting 200 stores 50, while setting 20 stores 20.
            set => _pageSize = (value > MaxPageSize) ? MaxPageSize : value;
        }

        public string? SortBy { get; set; }
    }

    public class Operation
    {
        public Guid Id { get; set; }
        public OperationStatus Status { get; set; }
    }


    /// <summary>
    /// Response of the result endpoint. Result is a JSON array for list-format operations, or the
    /// first stored page object for annotated ones. Paging is filled only when a single page was
    /// requested.
    /// </summary>
    public class OperationResult
    {

        
        
        public JsonNode? Result { get; set; }
        public OperationStatus OperationStatus { get; set; }
        public Guid OperationId { get; set; }
        [AllowNull]
        public string Message { get; set; }
        
        public ResultPaging? Paging { get; set; }
        
        public string? Format { get; set; }
    }

    public static class OperationsMappingExtensions
    {
        public static Operation? ToApiModel(this OperationModel operation)
        {
            if (operation is null)
            {
                return null;
            }

            return new Operation{Id = operation.Id, Status = operation.Status};
        }
    }

    public sealed class OperationsPaginatedSpec : Specification<OperationModel>
    {
        
        /// <summary>
        /// Accepts sortBy as "Prop" or "Prop,dir": "Created,desc" orders by Created descending, and
        /// "Status" orders ascending. Names match case-sensitively. An unknown name, or a direction
        /// other than exactly "asc" or "desc", adds no ordering. A null sortBy orders by Id.
        /// </summary>
        public OperationsPaginatedSpec(int skip, int take, string? sortBy)
        {
            if (sortBy == null)
            {
                Query.OrderBy(x => x.Id);
            }
            else
            {
                var direction = "asc";
                string prop ="";

                if (sortBy.Contains(','))
                {
                    var parts = sortBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (parts.Length >= 1)
                    {
                        prop = parts[0];
                    }

                    if (parts.Length > 1)
                    {
                        direction = parts[1];
                    }
                }
                else
                {
                    prop = sortBy;
                }

                // Name maps null to an empty string, so operations without a name sort as "".
                System.Linq.Expressions.Expression<Func<OperationModel, object>>? propSelector =  prop switch
                {
                    nameof(OperationModel.Id) => model => model.Id,
                    nameof(OperationModel.Status) => model => model.Status,
                    nameof(OperationModel.Created) => model => model.Created,
                    nameof(OperationModel.LastUpdate) => model => model.LastUpdate,
                    nameof(OperationModel.Name) => model => model.Name??"",
                    _ => null
                };

                if (propSelector != null)
                {
                    switch (direction)
                    {
                        case "asc":
                            Query.OrderBy(propSelector);
                            break;
                        case "desc":
                            Query.OrderByDescending(propSelector);
                            break;

                    }
                }
            }


            // Paging is applied after any ordering. When no ordering was added, row order is left
            // to the database.
            Query
            .Skip(skip)
            .Take(take);
        }
    }
}
