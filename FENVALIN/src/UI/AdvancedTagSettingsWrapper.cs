/*
 * Exposes a settings object's plan type and multi-tag mode to a WPF view as bindable booleans. The
 * wrapper reads and writes the settings object it is given directly. After each write it raises
 * PropertyChanged with an empty name, so bound controls re-read every property at once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FENVALIN.Lib;
using FENVALIN.Settings;

namespace FENVALIN.UI
{
    public class AdvancedTagSettingsWrapper : System.ComponentModel.INotifyPropertyChanged
    {
        BRANONOAdvancedTagSettings __settings;

        public bool CanShowUtilities => __settings.PlanType.IsIn
            (LeaderPlanTypes.Conditions,
            LeaderPlanTypes.Electrical,
            LeaderPlanTypes.PlumbingMechanical);

        public bool TagByBlock
        {
            get => __settings.MultiTagOptions.IsIn
                (MultiTagTypes.TagByBlockLineByBlock,
                MultiTagTypes.TagByBlockLineBySymbol);
            set
            {
                // Setting false does nothing. The mode changes only when another option is set
                // true, as with radio buttons.
                if (value)
                {
                    // Switching to block tagging keeps a symbol-line choice. TagBySymbol or
                    // TagByBlockLineBySymbol become TagByBlockLineBySymbol, and any other mode
                    // becomes TagByBlockLineByBlock.
                    __settings.MultiTagOptions = __settings.MultiTagOptions.IsIn(MultiTagTypes.TagByBlockLineBySymbol, MultiTagTypes.TagBySymbol) ? MultiTagTypes.TagByBlockLineBySymbol : MultiTagTypes.TagByBlockLineByBlock;
                    OnPropertyChanged("");
                }
            }
        }
        public bool TagBySymbol
        {
            get => __settings.MultiTagOptions == MultiTagTypes.TagBySymbol;
            set
            {
                if (value)
                {
                    __settings.MultiTagOptions = MultiTagTypes.TagBySymbol;
                    OnPropertyChanged("");
                }
            }
        }
        public bool TagByLineItem => false;

        public AdvancedTagSettingsWrapper(BRANONOAdvancedTagSettings settings)
        {
            __settings = settings;
            OnPropertyChanged("");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
