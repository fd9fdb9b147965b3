namespace Welbetor.Crawler
{
    /// <summary>
    /// Represents the progress and result of a single inspection run against a project
    /// </summary>
    public class InspectionRun
    {
        public InspectionRun(uint project)
        {
            // A new run counts as running from the start, so Running is true even before the first
            // progress report.
            Project = project;
            Running = true;
        }

        private int asked;
        private int total;

        /// <summary>
        /// The project being inspected
        /// </summary>
        public uint Project { get; }

        /// <summary>
        /// True while the run is still inspecting the project
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// The run's outcome, or <c>null</c> until it completes
        /// </summary>
        public Auxiliary.AuxiliaryOutcome? Outcome { get; private set; }

        /// <summary>
        /// The message to show - the outcome's once set, <c>asked</c> of <c>total</c> routes until then,
        /// and a plain "inspecting" conveys the same information as a determinate bar with a zero maximum
        /// </summary>
        public string Message
        {
            get
            {
                // Once an outcome is set, its message replaces the progress count for good.
                if (Outcome != null) { return Outcome.Message; }

                // Read the total once into a local, so the zero check and the text shown use the
                // same value even if Update writes in between.
                var total = Volatile.Read(ref this.total);
                return total != 0 ? $"Inspecting {Volatile.Read(ref asked):N0} of {total:N0}." : "Inspecting.";
            }
        }

        /// <summary>
        /// True if the run failed or is in trouble
        /// </summary>
        public bool IsError => Outcome?.IsError == true;

        /// <summary>
        /// Record the latest progress.
        /// Safe to call from worker threads. Values can arrive out of order, so the asked count only ever rises
        /// </summary>
        public void Update(int asked, int total)
        {
            // The total is simply overwritten. Only the asked count is kept from going backwards.
            Volatile.Write(ref this.total, total);

            // Retry until the stored count is at least the new one. The loop exits at once when
            // the value is not higher, and otherwise only when this thread's exchange wins. For
            // example, if 40 arrives after 42, the stored count stays 42.
            int current;
            do { current = Volatile.Read(ref this.asked); }
            while (asked > current && Interlocked.CompareExchange(ref this.asked, asked, current) != current);
        }

        /// <summary>
        /// Record the run's final outcome
        /// </summary>
        public void Finish(Auxiliary.AuxiliaryOutcome outcome)
        {
            // The outcome is set before Running is cleared, so a reader that sees Running false
            // also sees an outcome.
            Outcome = outcome;
            Running = false;
        }
    }
}
