// Part of the CCT server stand-in (see CCTServer.cs): the call model. A contact (a call) has
// connections on addresses, and a connection has terminal connections on the address's terminals.
using System;
using System.Collections.Generic;
using System.Linq;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    public partial class SwitchModel
    {
        /// <summary>An agent is on a call while a terminal connection on its terminal is not dropped.</summary>
        private bool IsOnCall(Device agent)
        {
            return agent.LoginTerminal != null && _devices.Any(d => d.Type == "TermConn" && d.Terminal == agent.LoginTerminal && !d.State.IsTerminationState);
        }
    }
}
