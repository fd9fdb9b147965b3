namespace Welbetor.Utils;

/// <summary>
/// A stopwatch that allows for setting a starting offset.
/// </summary>
public class StopWatchWithOffset
{
    readonly System.Diagnostics.Stopwatch stopwatch;
    TimeSpan offsetTimeSpan;


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="offsetElapsedTimeSpan"></param>
    public StopWatchWithOffset(TimeSpan offsetElapsedTimeSpan)
    {
        offsetTimeSpan = offsetElapsedTimeSpan;

        stopwatch = new System.Diagnostics.Stopwatch();
    }


    /// <summary>
    /// Property to get the current elapsed time (plus any offset).
    /// </summary>
    public TimeSpan ElapsedTimeSpan
    {
        // An offset of 10 minutes plus 30 seconds measured since Start reads as 10:30.
        get => stopwatch.Elapsed + offsetTimeSpan;
        // Setting the value replaces only the offset; the underlying stopwatch keeps its own
        // elapsed time, which is still added on the next read.
        set => offsetTimeSpan = value;
    }


    /// <summary>
    /// Returns whether the stopwatch is running.
    /// </summary>
    public bool IsRunning => stopwatch.IsRunning;


    /// <summary>
    /// Starts the stopwatch.
    /// </summary>
    public void Start() => stopwatch.Start();


    /// <summary>
    /// Stops the stopwatch.
    /// </summary>
    public void Stop() => stopwatch.Stop();


    /// <summary>
    /// Resets the underlying stopwatch (the offset is kept).
    /// </summary>
    public void Reset() => stopwatch.Reset();
}
