using System;

namespace Minotra.CCT
{
    /// <summary>
    /// Toolkit closed.
    /// </summary>
    internal class ToolkitTerminatedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ToolkitTerminatedEventArgs"/> class.
        /// </summary>
        public ToolkitTerminatedEventArgs()
		{
		} // ToolkitTerminatedEventArgs


        /// <summary>
        /// returns a string.
        /// </summary>
        public override string ToString()
		{
			// The event carries no data, so every instance describes itself with the same fixed
			// text.
			return "ToolkitTerminated event.";
		} // ToString
    }
}
