namespace TelraVan.Recorder;

public enum StartRecordingStatus
{
}
