using FENVALIN.Settings;

namespace FENVALIN.UI
{
    /// <summary>
    /// Shows a stored CAD colour in WPF; a by-layer or by-block colour shows as LayerColor.
    /// </summary>
    public class AdvancedSerializableACColorWrapper : AdvancedSettingsWrapperBase<SerializableACColor>
    {
        public System.Windows.Media.Color LayerColor { get; set; } = System.Windows.Media.Colors.White;

        public System.Windows.Media.Color WrappedColor => Settings.UseLayerColor ? LayerColor : Settings.GetDisplayColor();

        public AdvancedSerializableACColorWrapper(SerializableACColor settings) : base(settings)
        {
        }

        public void SetNewColor(Autodesk.AutoCAD.Colors.Color color)
        {
            Settings.FromACColor(color);
            OnPropertyChanged(nameof(WrappedColor));
        }
    }
}
