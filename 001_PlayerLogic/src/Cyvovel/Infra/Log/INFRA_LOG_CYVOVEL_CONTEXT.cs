namespace Cyvovel.Infra.Log;

public enum INFRA_LOG_CYVOVEL_CONTEXT
{
    AI = (int)LogCyvovelContext.AI
}
