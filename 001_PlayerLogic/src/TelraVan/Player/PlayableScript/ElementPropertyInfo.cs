namespace TelraVan.Player.PlayableScript;

/// <summary>
/// An HTML attribute or CSS property of an element; Origin tells which.
/// </summary>
public class ElementPropertyInfo
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public string Origin { get; set; }
}
