namespace GARVEDOR.Configuration;

public class Settings
{
    #region For AQDSUpdateService

    /// <summary>
    /// Read once, when Validation first builds its channel factory; later changes have no effect.
    /// </summary>
    public string UpdateServiceUrl { get; set; } = "https://updates.example/UpdateService.svc";

    #endregion

    #region For AQ8

    // The program ToAQ8IPC.StartAQ8 starts, with its arguments; a relative path is taken from the
    // current folder.
    public string AQ8Path { get; set; } = "";
    public string AQ8Arguments { get; set; } = "";
    // The named pipe AQ8 serves.
    public string AQ8PipeName { get; set; } = "AQ8";

    #endregion

}
