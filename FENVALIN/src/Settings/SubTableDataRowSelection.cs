using System.ComponentModel;

namespace FENVALIN.Settings;

/// <summary>
/// Every getter returns a constant and the setters discard assigned values, so GetMaxRows is always
/// int.MaxValue and the whole subtable is generated.
/// </summary>
public class SubTableDataRowSelection : INotifyPropertyChanged
{
    /// <summary>
    /// The fixed number of rows to always use.
    /// </summary>
    public int FixedRowCount { get => 50; set { } }

    /// <summary>
    /// Use a fixed number of rows for subtable generation. If this is false, the entire subtable is always generated.
    /// </summary>
    public bool UseFixedRowCount { get => false; set { } }

    /// <summary>
    /// Get the maximum number of rows for subtables. If <see cref="UseFixedRowCount"/> is false, use the entire subtable.
    /// </summary>
    public int GetMaxRows => int.MaxValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    public void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new(prop));
}
