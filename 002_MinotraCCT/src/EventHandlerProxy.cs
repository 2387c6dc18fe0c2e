using System;
using System.Windows.Forms;

namespace Minotra.CCT
{
    /// <summary>
    /// Encapsulates a delegate and a GUI Form information from a subscribed client event handler.
    /// </summary>
    internal class EventHandlerProxy
    {
        private Delegate _clientMethod;
        protected Form _guiForm;

        public EventHandlerProxy(Delegate method, Form guiForm)
        {
            _clientMethod = method;
            _guiForm = guiForm;
        }

        /// <summary>
        /// Does nothing; delivery goes through AsyncInvokeClientHandler.
        /// </summary>
        internal void HandleServerEvent(CCTEventArgs args)
        {
        }

        public IAsyncResult AsyncInvokeClientHandler(Object args)
        {
            // With a form the handler is marshalled to its UI thread and the caller can wait on
            // the result; without one it runs synchronously on the delivering thread and its
            // exceptions surface to the caller.
            if (_guiForm != null) {
                return _guiForm.BeginInvoke(_clientMethod, new Object[] {args});
            }
            else {
                _clientMethod.DynamicInvoke(new Object[] {args});
                return null;
            }
        }
    } // end class EventHandlerProxy
}
