/*
 * Wraps one schedule table row of cell strings with a pinned flag and change notifications for
 * binding. It can turn the row into a pinned-row record that pairs each cell with its column
 * header.
 */
using System.ComponentModel;

namespace FENVALIN.UI.ScheduleTables
{
    public class ScheduleDataRowWrapper : INotifyPropertyChanged
    {
        private bool __isPinned;

        private string[]? __data;

        public string[] Data
        {
            // Never returns null: an unset row reads as empty, so ColumnCount is 0.
            get { return __data == null ? new string[0] : __data; }
            set
            {
                __data = value;
                OnPropertyChanged(nameof(Data));
                // An empty property name signals that all properties changed, so bindings to
                // ColumnCount and to individual cells refresh as well.
                OnPropertyChanged(string.Empty); // Trigger UI rebinding when Data is changed
            }
        }
        /// <summary>
        /// Assigned once per instance, so two rows with equal data still have distinct ids.
        /// </summary>
        public Guid DataRowId { get; } = Guid.NewGuid();

        public bool IsPinned
        {
            get { return __isPinned; }
            set
            {
                __isPinned = value;
                OnPropertyChanged(nameof(IsPinned));
            }
        }

        public int ColumnCount => Data.Length;

        public ScheduleDataRowWrapper() { }
            
        public ScheduleDataRowWrapper(bool pinned, string[] data)
        {
            IsPinned = pinned;
            Data = data;
        }

        public Data.PinnedDataRow? ToPinnedRow(string[] columnHeaders)
        {
            Data.PinnedDataRow? result = null;

            // Returns null when the header count differs from the cell count. For example, 3
            // headers and 4 cells give null, while 3 headers and 3 cells give a row of 3 cell
            // values, pairing header i with cell i.
            if (columnHeaders.Length == Data.Length)
            {
                result = new Data.PinnedDataRow();

                for (int i = 0; i < columnHeaders.Length; ++i)
                {
                    result.CellsToMatch.Add(new Data.PinnedRowCellValue()
                    {
                        AQColumnHeader = columnHeaders[i],
                        TextToMatch = Data[i]
                    });
                }
            }

            return result;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

    }
}
