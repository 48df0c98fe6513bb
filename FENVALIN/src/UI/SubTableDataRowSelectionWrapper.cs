using FENVALIN.Settings;

namespace FENVALIN.UI
{
    /// <summary>
    /// Wraps a subtable's row selection for binding.
    /// </summary>
    public class SubTableDataRowSelectionWrapper : AdvancedSettingsWrapperBase<SubTableDataRowSelection>
    {
        public SubTableDataRowSelectionWrapper(SubTableDataRowSelection settings) : base(settings)
        {
        }
    }
}
