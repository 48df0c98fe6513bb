namespace FENVALIN.UI.ScheduleTables
{
    /// <summary>
    /// The actions the schedule data buttons raise through ScheduleDataEdit.TriggerCommand.
    /// </summary>
    public enum CommandType
    {
        CreateNew,
        Init,
        PinRows,
        UnPinAll,
        UnPinSelected,
        DeleteTable
    }
}
