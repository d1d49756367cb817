namespace Cyvovel.Infra.Data.Enums;

public enum BrowserType
{
    Chrome,
    Edge,
    Edge2,
    EdgeNormal
}
