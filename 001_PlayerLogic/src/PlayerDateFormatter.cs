using Cyvovel.Infra.ExpressionResolver.Cyvovel;
using Cyvovel.Infra.PlayerData;
using Cyvovel.Infra.Text;
using TelraVan;
using TelraVan.Player;
using TelraVan.Player.PlayableScript;
using TelraVan.Player.PlayParameter;
using PlayerLogic.PlayerPlugins;
using System.Globalization;

namespace PlayerLogic;

/// <summary>
/// Converts dates between parameter strings, SAP user formats and system formatting.
/// </summary>
public class PlayerDateFormatter
{
    public DateTime Date { get; set; }
    public PlayableScriptBaseInstruction Instruction { get; set; }

    public static string LocaleDateFormat
    {
        get { return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern; }
    }

    /// <summary>
    /// Returns the formatted system date when a date was parsed or already set; otherwise returns
    /// the raw value.
    /// </summary>
    public string GetPlayParameterFormattedDate(PlayParameterValue paramValue)
    {
        if (paramValue.IsDate)
        {
            // A named SAP format takes precedence; otherwise culture-based parsing is tried.
            var dateFormat = SapDateFormatUtils.GetFormatByName(paramValue.Format);
            if (dateFormat != null)
            {
                Date = dateFormat.ConvertStringToDate(paramValue.Value);
            }
            else if (DateTime.TryParse(paramValue.Value, out DateTime d))
            {
                Date = d;
            }
        }

        // Date keeps any earlier value, so a formatter that already has a Date formats it even for
        // non-date parameters.
        if (Date != default)
        {
            return GetSystemDate();
        }

        return paramValue.Value;
    }

    public string? GetDateFormatForInstruction()
    {
        if (Instruction.IsDateExtendedCheck)
        {
            PluginTypeCalculator pluginTypeCalculator = new PluginTypeCalculator();
            // SAP instructions use the user's SAP date format name when it is loaded; otherwise
            // the current culture's short date pattern is used.
            if (pluginTypeCalculator.Calculate(Instruction) == PlayableScriptPluginType.Sap)
            {
                UserFormatsData formatData = PlayerAppContext.GetInstance().CurrentUserFormats;
                if (formatData != null && formatData.DateFormat != null)
                {
                    return formatData.DateFormat.Name;
                }
            }

            return LocaleDateFormat;
        }

        return null;
    }

    public string GetVariableFormattedDate()
    {
        PluginTypeCalculator pluginTypeCalculator = new PluginTypeCalculator();
        if (pluginTypeCalculator.Calculate(Instruction) != PlayableScriptPluginType.Sap)
        {
            return GetSystemDate();
        }

        return GetSapDate();
    }

    /// <summary>
    /// Any value the current culture parses gives the locale pattern, whatever format the value was
    /// actually written in.
    /// </summary>
    public static string? TryFindFormatForValue(string value)
    {
        if (DateTime.TryParse(value, out DateTime date))
        {
            return LocaleDateFormat;
        }

        return null;
    }

    private string GetSapDate()
    {
        UserFormatsData formatData = PlayerAppContext.GetInstance().CurrentUserFormats;
        if (formatData != null && formatData.DateFormat != null)
        {
            return formatData.DateFormat.ConvertDateToSapString(Date);
        }

        // No loaded SAP user format gives an empty string, not a fallback format.
        return String.Empty;
    }

    private string GetSystemDate()
    {
        return ExpressionDateUtils.FormatDate(Date, Instruction.Settings);
    }
}
