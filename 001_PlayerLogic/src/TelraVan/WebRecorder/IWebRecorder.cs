namespace TelraVan.WebRecorder;

public interface IWebRecorder
{
    bool IsRecording { get; }
}
