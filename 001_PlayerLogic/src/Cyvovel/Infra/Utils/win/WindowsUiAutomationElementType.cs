/*
 * Lists the three kinds of Windows UI Automation element used: button, checkbox and combobox.
 */
namespace Cyvovel.Infra.Utils.win;

public enum WindowsUiAutomationElementType
{
    Button,
    Checkbox,
    Combobox
}
