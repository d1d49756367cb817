namespace TelraVan.WebRecorder.Context;

public static class RulesConst
{
    /// <summary>
    /// Name of the instruction variable that holds the URL shown to the user instead of the
    /// element.
    /// </summary>
    public const string URL_FOR_DISPLAY_PARAMETER = "UrlForDisplay";

    public const string FIORI_RULES_FILE_NAME = "FioriRules";
    public const string ORACLE_WEB_RULES_FILE_NAME = "OracleWebRules";
    public const string ORACLE_FUSION_RULES_FILE_NAME = "OracleFusionRules";
    public const string SALESFORCE_LIGHTNING_RULES_FILE_NAME = "SalesforceLightningRules";
    public const string SAP_PORTAL_RULES_FILE_NAME = "SapPortalRules";
    public const string UI5_CONTROLS_RULES_FILE_NAME = "Ui5ControlsRules";
    public const string UI5_WEB_COMPONENTS_RULES_FILE_NAME = "Ui5WebComponentsRules";
}
