// Stand-in for Telerik UI for WPF (Telerik.Windows.Data), which no package registry here serves.
using System;
using System.Data;

namespace Telerik.Windows.Data
{
    public enum FilterOperator
    {
        IsEqualTo,
    }

    /// <summary>Keeps the grid's items whose Member equals Value.</summary>
    public class FilterDescriptor
    {
        public FilterDescriptor(string member, FilterOperator filterOperator, object value)
        {
            Member = member;
            Value = value;
        }

        internal string Member { get; }

        internal object Value { get; }

        internal bool Matches(object item)
        {
            object actual;
            if (item is DataRowView row)
            {
                actual = row.Row.Table.Columns.Contains(Member) ? row[Member] : null;
            }
            else
            {
                actual = item?.GetType().GetProperty(Member)?.GetValue(item);
            }
            return string.Equals(Convert.ToString(actual), Convert.ToString(Value), StringComparison.Ordinal);
        }
    }
}
