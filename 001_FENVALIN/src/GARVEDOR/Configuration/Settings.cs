namespace GARVEDOR.Configuration;

public class Settings
{
    #region For VendorUpdateService

    public string UpdateServiceUrl { get; set; } = "https://updates.example/UpdateService.svc";

    #endregion

}
