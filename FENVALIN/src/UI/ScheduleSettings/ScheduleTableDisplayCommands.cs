/*
 * Declares the routed commands for schedule table display actions: pinning a row, editing pin-row
 * settings, overriding cell or row style, editing a column or the title, and regenerating. Each is
 * registered with this class as owner type.
 */
#nullable enable

using System.Windows.Input;

namespace FENVALIN.UI.ScheduleSettings
{
    public static class ScheduleTableDisplayCommands
    {
        /// <summary>
        /// This command's registered name is the literal "PinRow", which differs from its field
        /// name; the others use nameof, so their names match their fields.
        /// </summary>
        public static readonly RoutedCommand PinRowCommand = new RoutedCommand("PinRow",typeof(ScheduleTableDisplayCommands));

        public static readonly RoutedCommand EditPinRowSettings = new RoutedCommand(nameof(EditPinRowSettings), typeof(ScheduleTableDisplayCommands));

        public static readonly RoutedCommand OverrideCellStyle = new RoutedCommand(nameof(OverrideCellStyle), typeof(ScheduleTableDisplayCommands));

        public static readonly RoutedCommand OverrideRowStyle = new RoutedCommand(nameof(OverrideRowStyle), typeof(ScheduleTableDisplayCommands));

        public static readonly RoutedCommand EditColumn = new RoutedCommand(nameof(EditColumn), typeof(ScheduleTableDisplayCommands));

        public static readonly RoutedCommand EditTitle = new RoutedCommand(nameof(EditTitle), typeof(ScheduleTableDisplayCommands));

        public static readonly RoutedCommand Regenerate = new RoutedCommand(nameof(Regenerate), typeof(ScheduleTableDisplayCommands));
    }

}
