/*
 * Holds a schedule column header's alignment, centered by default, and its rotation, zero by
 * default.
 */
namespace FENVALIN.Conversion.Settings;

public class ScheduleHeaderColumnSettings
{
    public Shared.Cad.HorizontalAlignment HeaderAlignment { get; set; } = Shared.Cad.HorizontalAlignment.Center;

    public double Rotation { get; set; } = 0;
}//end class ScheduleHeaderColumnSettings
