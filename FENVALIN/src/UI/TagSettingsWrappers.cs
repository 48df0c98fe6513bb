using FENVALIN.Lib;
using FENVALIN.Settings;
using System.ComponentModel;

namespace FENVALIN.UI
{
    /// <summary>
    /// A tag size choice with its text for the drawing's units.
    /// </summary>
    public class TagSizeWrapper
    {
        public TagSizeInches Size { get; }

        public string DisplayText { get; }

        public TagSizeWrapper(TagSizeInches size, bool isMetric)
        {
            Size = size;
            DisplayText = size.GetDisplayText(isMetric);
        }
    }

    /// <summary>
    /// A tag symbol choice of one plan; selecting it sets the plan's tag symbol.
    /// </summary>
    public class TagSymbolWrapper : INotifyPropertyChanged
    {
        readonly BRANONOPlanSettings __plan;

        public TagSymbolType Symbol { get; }

        public bool IsSelected
        {
            get => __plan.SymbolType == Symbol;
            set
            {
                if (value)
                {
                    __plan.SymbolType = Symbol;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public TagSymbolWrapper(BRANONOPlanSettings plan, TagSymbolType symbol)
        {
            __plan = plan;
            Symbol = symbol;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
