namespace Cyvovel.Infra.Data.Enums;

public enum EnvironmentVariableType
{
    Create,
    UseExisting,
    Delete
}
