/*
 * Adapts a Selenium web element to the IElementWrapper interface, passing text, tag, attribute,
 * state and size queries straight to the wrapped element. XPath child lookups return new wrappers.
 * Location lookups prefer the position after scrolling into view and fall back to the page
 * location if that fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NLog;
using OpenQA.Selenium;
using PlayerLogic.Interfaces.WebPlayer;

using Cyvovel.Infra.Log;

namespace PlayerLogic.WebPlayer.Selenium;

public class SeleniumElementWrapper : IElementWrapper
{
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public SeleniumElementWrapper(IWebElement element)
    {
        Element = element;
    }

    public IWebElement SeleniumElement { get; private set; }

    public object Element
    {
        get => SeleniumElement;
        // Setting an object that is not an IWebElement throws InvalidCastException. The
        // constructor assigns through this setter.
        set => SeleniumElement = (IWebElement)value;
    }
    public string Text => SeleniumElement.Text;
    public string TagName => SeleniumElement.TagName;

    public string GetAttribute(string name)
    {
        return SeleniumElement.GetAttribute(name);
    }

    public string GetDomAttribute(string name)
    {
        return SeleniumElement.GetDomAttribute(name);
    }

    public bool IsSelected => SeleniumElement.Selected;
    public bool IsDisplayed => SeleniumElement.Displayed;

    public Size GetSize()
    {
        return SeleniumElement.Size;
    }

    public IReadOnlyList<IElementWrapper?> FindElements(string xpath)
    {
        // Each match gets a new wrapper, and no matches give an empty list.
        return SeleniumElement.FindElements(By.XPath(xpath)).Select(e => new SeleniumElementWrapper(e)).ToList();
    }

    public Point GetLocation()
    {
        logger.Debug(LogCyvovelContext.EXECUTOR, "GetLocation, SeleniumElement.Location: " + SeleniumElement.Location);

        // Elements that are not the concrete WebElement type report Point.Empty, which is (0,0).
        if (SeleniumElement is not WebElement remoteWebElement)
            return Point.Empty;

        try
        {
            logger.Debug(LogCyvovelContext.EXECUTOR,
                "GetLocation, remoteWebElement.Location: " + remoteWebElement.Location);
            logger.Debug(LogCyvovelContext.EXECUTOR,
                "GetLocation, remoteWebElement.LocationOnScreenOnceScrolledIntoView: " +
                remoteWebElement.LocationOnScreenOnceScrolledIntoView);
            // Reading this property asks the driver to scroll the element into view, so the page
            // may move.
            return remoteWebElement.LocationOnScreenOnceScrolledIntoView;
        }
        catch (Exception e)
        {
            logger.Error(e, LogCyvovelContext.EXECUTOR, "Error get location of element");
            // If that fails, fall back to the page-relative location.
            return remoteWebElement.Location;
        }
    }
}
