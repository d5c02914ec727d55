namespace Notchbox.Core;

/// <summary>
/// The bell at the end of a timer session: Prepare quiets other apps shortly before it, Play rings
/// it, Cancel stops it and puts their volume back.
/// </summary>
public interface ITimerAlert
{
    void Prepare();
    void Play();
    void Cancel();
}
