using System.ComponentModel;
using FENVALIN.Lib;

namespace FENVALIN.UI.ScheduleSettings;

public class TextSizeWrapper : INotifyPropertyChanged
{
    private static bool __isMetric { get; set; } = false;
    /// <summary>
    /// Static initializers run in order, so __isMetric is still false here: title 6, text 4.5.
    /// Changing it later leaves these unchanged.
    /// </summary>
    private static double DEFAULT_TITLE_HEIGHT { get; } = __isMetric ? 150 : 6;
    private static double DEFAULT_TEXT_HEIGHT { get; } = __isMetric ? 100 : 4.5;
    private double __title = DEFAULT_TITLE_HEIGHT;
    private double __group = DEFAULT_TEXT_HEIGHT;
    private double __column = DEFAULT_TEXT_HEIGHT;
    private double __data = DEFAULT_TEXT_HEIGHT;

    public double Title
    {
        get => __title;
        set
        {
            // Each setter bounds the value to 0.25–500, then notifies.
            __title = value.Clamp(0.25, 500);
            OnPropertyChanged(nameof(Title));
        }
    }
    
    public double Group
    {
        get => __group;
        set
        {
            __group = value.Clamp(0.25, 500);
            OnPropertyChanged(nameof(Group));
        }
    }
    
    public double Column
    {
        get => __column;
        set
        {
            __column = value.Clamp(0.25, 500);
            OnPropertyChanged(nameof(Column));
        }
    }
    
    public double Data
    {
        get => __data;
        set
        {
            __data = value.Clamp(0.25, 500);
            OnPropertyChanged(nameof(Data));
        }
    }

    public void SetDefaults()
    {
        // Fields are set directly, bypassing the setters, so only one notification is raised.
        __data = DEFAULT_TEXT_HEIGHT;
        __column = DEFAULT_TEXT_HEIGHT;
        __group = DEFAULT_TEXT_HEIGHT;
        __title = DEFAULT_TITLE_HEIGHT;
        
        // An empty property name tells bindings that every property changed.
        OnPropertyChanged("");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
