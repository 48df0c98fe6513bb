using FENVALIN.Settings;

namespace FENVALIN.UI
{
    /// <summary>
    /// Font facts of a stored text style; a record that was never read from a style has no font, and
    /// then shows as not bold, not italic and without a font name.
    /// </summary>
    public class AdvancedTextStyleSettingsWrapper : AdvancedSettingsWrapperBase<BRANONOTextStyleRecord>
    {
        public bool IsBold => Settings?.FontInfo != null && Settings.IsBold;

        public bool IsItalic => Settings?.FontInfo != null && Settings.IsItalic;

        public string FontName => Settings?.FontInfo != null ? Settings.FontName : null;

        public string TextStyleName => Settings?.TextStyleName;

        public AdvancedTextStyleSettingsWrapper(BRANONOTextStyleRecord settings) : base(settings)
        {
        }
    }
}
