/*
 * Fetches the organization units whose OrgId is in orgUnitIds, ordered by OrgId. Their Names are
 * narrowed to rows valid at the timestamp's Ticks, inclusive at both ends, and in the given
 * language. An empty orgUnitIds yields no units, and a unit with no matching name comes back with
 * an empty Names list.
 */
using Ardalis.Specification;
using SAPHub.AppDb.Model;

namespace SAPHub.AppDb.Specifications;

public static class OrgUnitSpecs
{
    public sealed class GetRangeByTimestamp : Specification<OrganizationUnit>
    {
        public GetRangeByTimestamp(IEnumerable<string> orgUnitIds, DateTime timestamp, string language)
        {
            { 
                var ticks = timestamp.Ticks;
                Query
                    .Where(x => orgUnitIds.Contains(x.OrgId))
                    .OrderBy(x => x.OrgId)
                    .Include(x => x.Names
                        .Where(pd => 
                            pd.FromId <= ticks 
                            && pd.ToId >= ticks
                            && pd.Language == language));
            }
        }
    }
}
