/*
 * Holds both an HTML snapshot node and a live handle for one table element, and exposes one of
 * them through Element, chosen once by the constructor's useLiveElement flag. Setting the property
 * that matches that mode replaces Element with a new wrapper; setting the other property only
 * stores the value.
 */
#nullable enable
using HtmlAgilityPack;

namespace PlayerLogic.WebPlayer.Tables
{
  public class CyvovelTableElementWrapper
  {
    private readonly bool _useLiveElement;
    private HtmlNode? _htmlElement;
    private ITableElementHandle? _liveElement;
    private ICyvovelTableElement _element;

    public HtmlNode? HTMLElement
    {
      get => _htmlElement;
      set
      {
        if (!_useLiveElement)
          _element = new HTMLTableElement(value!);
        _htmlElement = value;
      }
    }

    public ITableElementHandle? LiveElement
    {
      get => _liveElement;
      set
      {
        if (_useLiveElement)
          _element = new LiveTableElement(value!);
        _liveElement = value;
      }
    }
    public ICyvovelTableElement Element => _element;

    public CyvovelTableElementWrapper(bool useLiveElement, HtmlNode htmlElement, ITableElementHandle liveElement)
    {
      _htmlElement = htmlElement;
      _liveElement = liveElement;
      _element = useLiveElement
          ? new LiveTableElement(liveElement!)
          : new HTMLTableElement(htmlElement);
      _useLiveElement = useLiveElement;
    }
  }
}
