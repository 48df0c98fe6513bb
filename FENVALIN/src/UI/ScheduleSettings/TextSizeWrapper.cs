/*
 * Holds four schedule text heights and raises change notifications so listeners can follow them.
 * The constructor fixes the unit choice, then fills every height from its defaults. Each setter
 * passes the value through Clamp with bounds 0.25 and 500 before notifying, while SetDefaults
 * writes the fields directly and sends one notification covering all properties.
 */
using System.ComponentModel;
using FENVALIN.Lib;

namespace FENVALIN.UI.ScheduleSettings;

public class TextSizeWrapper : INotifyPropertyChanged
{
    private bool __isMetric { get; }
    /// <summary>
    /// The defaults in the drawing's units: title 150, text 100 in millimetres when metric, else
    /// title 6, text 4.5 in inches.
    /// </summary>
    private double DEFAULT_TITLE_HEIGHT => __isMetric ? 150 : 6;
    private double DEFAULT_TEXT_HEIGHT => __isMetric ? 100 : 4.5;
    private double __title;
    private double __group;
    private double __column;
    private double __data;

    public TextSizeWrapper(bool isMetric = false)
    {
        __isMetric = isMetric;
        // Must come after __isMetric is set, since the default heights read it.
        SetDefaults();
    }

    public double Title
    {
        get => __title;
        set
        {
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
        // The setters are bypassed here, so Clamp and the per-property events are skipped. The
        // defaults, 4.5 to 150, already lie between 0.25 and 500.
        __data = DEFAULT_TEXT_HEIGHT;
        __column = DEFAULT_TEXT_HEIGHT;
        __group = DEFAULT_TEXT_HEIGHT;
        __title = DEFAULT_TITLE_HEIGHT;
        
        // An empty property name tells listeners that every property may have changed.
        OnPropertyChanged("");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
