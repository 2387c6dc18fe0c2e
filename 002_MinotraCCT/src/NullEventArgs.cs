using Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /// <summary>
    /// Stands in for a received server event that is not delivered to the application.
    /// </summary>
    internal class NullEventArgs : CCTEventArgs
    {
        private string _description;

        public NullEventArgs(CCTEvent rcvdEvent, string description)
            : base(rcvdEvent.EventType)
        {
            Sequence = rcvdEvent.Sequence;
            // Built eagerly because the received event is not kept after construction.
            _description = string.Format("{0}  [{1}]", rcvdEvent, description);
        }

        /// <summary>
        /// Returns the description once; afterwards a generic text is returned.
        /// </summary>
        public override string ToString()
        {
            // Not thread-safe: two concurrent callers may both see the description or both see the
            // generic text.
            string text;
            if (_description != null) {
                text = _description;
                _description = null;
            }
            else {
                text = "<No event sent to Application>";
            }
            return text;
        }
    } // end class NullEventArgs
}
