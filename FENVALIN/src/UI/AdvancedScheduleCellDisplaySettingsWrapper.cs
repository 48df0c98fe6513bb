using FENVALIN.Lib;
using FENVALIN.Settings;

namespace FENVALIN.UI
{
    /// <summary>
    /// Wraps the look of one cell: colours, text format, alignment, rotation, text style and height.
    /// </summary>
    public class AdvancedScheduleCellDisplaySettingsWrapper : AdvancedSettingsWrapperBase<BRANONOAdvancedScheduleCellDisplaySettings>
    {
        public AdvancedSerializableACColorWrapper FillColor { get; }

        public AdvancedSerializableACColorWrapper TextColor { get; }

        public TextFormatWrapper TextFormat
        {
            get => Settings.TextFormatting.GetWrapper();
            set
            {
                Settings.TextFormatting = value?.Format ?? TextFormatEnum.None;
                OnPropertyChanged(nameof(TextFormat));
            }
        }

        public TextAlignmentWrapper TextAlignment => Settings.TextAlign.GetWrapper();

        public double TextRotation => Settings.TextRotation;

        public AdvancedTextStyleSettingsWrapper TextStyleSettings => new AdvancedTextStyleSettingsWrapper(Settings.TextStyle);

        public double TextHeight
        {
            get => Settings.TextHeight;
            set
            {
                Settings.TextHeight = value;
                OnPropertyChanged(nameof(TextHeight));
            }
        }

        /// <summary>
        /// Colours a cell never had are filled in as its defaults (no fill, text by layer), so the
        /// colour wrappers always have a stored colour to edit.
        /// </summary>
        public AdvancedScheduleCellDisplaySettingsWrapper(BRANONOAdvancedScheduleCellDisplaySettings settings)
            : base(settings)
        {
            settings.FillColor ??= new SerializableACColor(CadUtil.ColorNone);
            settings.TextColor ??= new SerializableACColor(CadUtil.ColorByLayer);
            FillColor = new AdvancedSerializableACColorWrapper(settings.FillColor);
            TextColor = new AdvancedSerializableACColorWrapper(settings.TextColor);
        }
    }
}
