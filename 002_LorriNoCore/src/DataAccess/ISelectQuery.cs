/*
 * Declares a query builder in which each configuring method returns an ISelectQuery so that calls
 * chain; Execute returns typed results and Count returns a number.
 */
using System.Collections.Generic;

namespace LorriNo.Core.DataAccess
{
    public interface ISelectQuery
    {
        ISelectQuery Limit(int count);
        ISelectQuery Skip(int count);
        ISelectQuery Where(string where);
        ISelectQuery OrderBy(string orderBy);
        ISelectQuery Parameters(IDictionary<string, object> parameters);
        ISelectQuery Parameters(params object[] nameValuePairs);
        ISelectQuery Fetch(string propertyName);
        IList<T> Execute<T>();
        int Count();
    }
}
