/*
 * Holds the OData options $top, $skip, $filter, $orderby and $select, read from and written back
 * to a query-string collection. FromQueryString copies the three text options as given and parses
 * the two counts. WriteToQueryString writes only the options that are set, so a parse followed by
 * a write reproduces the recognized keys.
 */
using System;
using System.Collections.Specialized;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.OData
{
    internal sealed class QueryOptions
    {
        /// <summary>
        /// Top is null when $top was absent. Otherwise it can be any int, negatives included,
        /// because no range check is made.
        /// </summary>
        public int? Top { get; set; }
        public int? Skip { get; set; }
        public string Filter { get; set; }
        public string OrderBy { get; set; }
        public string Select { get; set; }

        public static QueryOptions FromQueryString(NameValueCollection queryString)
        {
            if (queryString == null) throw new ArgumentNullException("queryString");

            var topStr = queryString["$top"];
            var skipStr = queryString["$skip"];
            var filterStr = queryString["$filter"];
            var orderByStr = queryString["$orderby"];
            var selectStr = queryString["$select"];

            var options = new QueryOptions
            {
                Filter = filterStr,
                OrderBy = orderByStr,
                Select = selectStr
            };

            // int.Parse throws on a value that is present but empty or non-numeric, such as
            // '$top=' or '$top=ten', and on values outside the Int32 range.
            if (topStr != null) options.Top = int.Parse(topStr);
            if (skipStr != null) options.Skip = int.Parse(skipStr);

            return options;
        }
        public void WriteToQueryString(NameValueCollection queryString)
        {
            if (queryString == null) throw new ArgumentNullException("queryString");

            // Null options are skipped, so an existing key in queryString is left as it was rather
            // than removed.
            if (this.Top != null) queryString["$top"] = this.Top.ToString();
            if (this.Skip != null) queryString["$skip"] = this.Skip.ToString();
            if (this.Filter != null) queryString["$filter"] = this.Filter;
            if (this.OrderBy != null) queryString["$orderby"] = this.OrderBy;
            if (this.Select != null) queryString["$select"] = this.Select;
        }
    }
}
