/*
 * Holds one schedule column's layout options: header name, a nullable override, header placement,
 * text alignment and a capitalize flag, defaulting to centered and capitalized.
 */
namespace FENVALIN.Conversion.Settings;

public class ScheduleColumnSettings
{
    public string ColumnHeaderName { get; set; } = string.Empty;

    public string? ColumnHeaderOverride { get; set; }

    public ScheduleHeaderColumnSettings Header { get; set; } = new ScheduleHeaderColumnSettings();

    public Shared.Cad.HorizontalAlignment TextAlignment { get; set; } = Shared.Cad.HorizontalAlignment.Center;

    public bool Capitalize { get; set; } = true;
} //end public class ScheduleColumnSettings
