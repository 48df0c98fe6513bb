/*
 * Stores a table position whose row, column or both may be unset; exactly one of IsNull, IsRow,
 * IsColumn and IsCell is true for any combination.
 */
namespace FENVALIN.Settings
{
    public struct CellIndex
    {
        public int? Row { get; set; }
        public int? Column { get; set; }

        public bool IsNull
        {
            get
            {
                return !(Row.HasValue || Column.HasValue);
            }
        }

        public bool IsRow
        {
            get
            {
                return Row.HasValue && !Column.HasValue;
            }
        }

        public bool IsColumn
        {
            get
            {
                return !Row.HasValue && Column.HasValue;
            }
        }

        public bool IsCell
        {
            get
            {
                return Row.HasValue && Column.HasValue;
            }
        }
    }
}
