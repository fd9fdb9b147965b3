/*
 * Publishes debug messages: Update takes the raw message and timing, builds the DebugLogEventArgs
 * itself and raises Updated through OnUpdated for all subscribers on the shared Instance.
 */
namespace Welbetor.Events
{
    public class DebugLog
    {
        public DebugLog() { }

        private static readonly DebugLog SingletonInstance = new DebugLog();
        public static DebugLog Instance { get { return SingletonInstance; } }

        public event DebugLogUpdatedEventHandler Updated;
        /// <summary>
        /// Timing defaults to 0 when a caller only has a message.
        /// </summary>
        public void Update(string message, long timing = 0)
        {
            DebugLogEventArgs eva = new DebugLogEventArgs(message, timing);
            OnUpdated(eva);
        }

        protected virtual void OnUpdated(DebugLogEventArgs eva)
        {
            // is there any anonymous subscribers?
            Updated?.Invoke(this, eva);
        }
    }
    public class DebugLogEventArgs : EventArgs
    {
        public DebugLogEventArgs(string message, long timing = 0)
        {
            Message = message;
            Timing = timing;
        }

        public string Message { get; set; }
        public long Timing { get; set; }

        public override string ToString()
        {
            // Output is the raw timing number and message in braces, e.g. "{ 250 started }", with
            // no unit or time of day.
            return string.Format("{{ {0} {1} }}", Timing, Message);
        }
    }
}
