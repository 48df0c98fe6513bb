using System;
using System.ComponentModel;

namespace FENVALIN.UI
{
    /// <summary>
    /// One layer of the drawing, as a choice in the layer settings.
    /// </summary>
    public class LayerSelectionWrapper
    {
        public string LayerName { get; }

        public LayerSelectionWrapper(string layerName)
        {
            LayerName = layerName;
        }
    }

    /// <summary>
    /// One layer setting the layer settings edit, such as a plan's tag layer: the layer name, read
    /// from and written to the setting it stands for.
    /// </summary>
    public class LayerSelectionDatasource : INotifyPropertyChanged
    {
        readonly Func<string> __getLayerName;
        readonly Action<string> __setLayerName;

        public string LayerName
        {
            get => __getLayerName();
            set
            {
                __setLayerName(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LayerName)));
            }
        }

        public LayerSelectionDatasource(Func<string> getLayerName, Action<string> setLayerName)
        {
            __getLayerName = getLayerName;
            __setLayerName = setLayerName;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
