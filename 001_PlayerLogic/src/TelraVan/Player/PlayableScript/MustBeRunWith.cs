namespace TelraVan.Player.PlayableScript;

/// <summary>
/// How a selector is run: the locator kind it is (XPath, CSS, id, name, ...), or when and by what
/// it runs.
/// </summary>
public enum MustBeRunWith
{
    NA,
    XPath,
    CSS,
    ID,
    Name,
    NAME,
    TagName,
    Class,
    ClassName,
    LinkText,
    PartialLinkText,
    JavaScript,
    Location,
    Coordinates,
    Selenium,
    PLAYER,
    Window,
    GetValue,
    CssSelectorsWithXpathCondition,
    BothRunsSameTime,
    ImmediatelyAfterWebInstruction,
    RunBeforeEditLogic,
    RunJavascriptCommand
}
