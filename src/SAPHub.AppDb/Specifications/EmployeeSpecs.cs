/*
 * Builds paged employee queries for one moment in time. The DateTime is turned into Ticks, and
 * only child rows whose FromId to ToId range contains it are kept. Both specifications order by
 * EmployeeNo and load person and org rows filtered to that moment. They differ in which employees
 * qualify and in whether action rows are loaded.
 */
using Ardalis.Specification;
using SAPHub.AppDb.Model;

namespace SAPHub.AppDb.Specifications;

public static class EmployeeSpecs
{
    public sealed class GetPagedByTimestamp : Specification<Employee>
    {
        public GetPagedByTimestamp(int skip, int count, DateTime timestamp)
        {
            { 
                // The range check is inclusive at both ends, so a row with FromId 100 and ToId 200
                // matches at 100, 150 and 200 ticks.
                var ticks = timestamp.Ticks;
                Query
                    .Skip(skip);

                // A count of zero or less adds no Take, so every employee after skip is returned.
                if (count > 0)
                {
                    Query
                        .Take(count);
                }

                // An employee qualifies only if some action row valid at ticks has Status '3'; the
                // inner OrderBy does not change what Any finds. ActionData itself is not included
                // by this query.
                Query
                    .OrderBy(x => x.EmployeeNo)
                    .Where(x => x.ActionData
                        .Where(ad => 
                            ad.FromId <= ticks 
                            && ad.ToId >= ticks)
                        .OrderBy(ad => ad.ToId)
                        .Any(ad => ad.Status == '3'))
                    .Include(x => x.PersonData
                        .Where(pd => 
                            pd.FromId <= ticks 
                            && pd.ToId >= ticks))
                    .Include(x => x.OrgData
                        .Where(pd => 
                            pd.FromId <= ticks 
                            && pd.ToId >= ticks));
            }
        }
    }
    
    public sealed class GetPagedByTimestampAllStatus : Specification<Employee>
    {
        public GetPagedByTimestampAllStatus(int skip, int count, DateTime timestamp)
        {
            { 
                var ticks = timestamp.Ticks;
                Query
                    .Skip(skip);

                if (count > 0)
                {
                    Query
                        .Take(count);
                }

                // Unlike GetPagedByTimestamp, any action row valid at ticks qualifies the employee
                // whatever its Status, and those same rows are included in ActionData.
                Query
                    .OrderBy(x => x.EmployeeNo)
                    .Where(x => x.ActionData
                        .Any(ad => 
                            ad.FromId <= ticks 
                            && ad.ToId >= ticks))
                    .Include(x => x.ActionData
                        .Where(ad => 
                            ad.FromId <= ticks 
                            && ad.ToId >= ticks))
                    .Include(x => x.PersonData
                        .Where(pd => 
                            pd.FromId <= ticks 
                            && pd.ToId >= ticks))
                    .Include(x => x.OrgData
                        .Where(pd => 
                            pd.FromId <= ticks 
                            && pd.ToId >= ticks));
            }
        }
    }
}
