namespace TelraVan.Recorder;

public class RecordedAction
{
}
