// Replacement for TraceFilter from the maker's Torrimex.LoggingUtils library.
using System.Diagnostics;

namespace Torrimex.LoggingUtils
{
    /// <summary>
    /// A trace switch, configured by name in system.diagnostics, that writes a line through Trace
    /// only when its level admits the line's level.
    /// </summary>
    public class TraceFilter : TraceSwitch
    {
        public TraceFilter(string displayName, string description)
            : base(displayName, description)
        {
        }

        public void WriteLine(TraceLevel level, string message)
        {
            if (level <= Level)
            {
                Trace.WriteLine(message);
            }
        }
    }
}
