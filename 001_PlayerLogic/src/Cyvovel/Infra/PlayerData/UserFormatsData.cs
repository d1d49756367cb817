namespace Cyvovel.Infra.PlayerData;

/// <summary>
/// The formats set in the SAP user profile of the current user.
/// </summary>
public class UserFormatsData
{
    public SapDateFormat DateFormat { get; set; }
}
