/*
 * Wraps a Stopwatch and adds a fixed offset to its elapsed time, so timing can resume from an
 * earlier total. With a 5-minute offset and 30 seconds of running, ElapsedTimeSpan is 5:30.
 */
using System.Diagnostics;

namespace Welbetor.Utils;

public class StopWatchWithOffset
{
    private Stopwatch stopwatch;
    private TimeSpan offsetTimeSpan;

    public StopWatchWithOffset(TimeSpan offsetElapsedTimeSpan)
    {
        this.offsetTimeSpan = offsetElapsedTimeSpan;
        this.stopwatch = new Stopwatch();
    }

    public TimeSpan ElapsedTimeSpan
    {
        get { return this.stopwatch.Elapsed + this.offsetTimeSpan; }
        set { this.offsetTimeSpan = value; }
    }

    public bool IsRunning
    {
        get { return this.stopwatch.IsRunning; }
    }

    public void Start()
    {
        this.stopwatch.Start();
    }

    public void Stop()
    {
        this.stopwatch.Stop();
    }

    /// <summary>
    /// Clears only the running part and keeps the offset, so ElapsedTimeSpan then equals the
    /// offset.
    /// </summary>
    public void Reset()
    {
        this.stopwatch.Reset();
    }
}
