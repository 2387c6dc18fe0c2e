/*
 * Exposes capability flags for terminal connections as boolean properties over the server-supplied
 * capability set held in _caps. Each property makes one IsSet lookup by a fixed name and keeps no
 * state of its own, so a value can only differ between reads if _caps does. The agent subclass
 * inherits the twelve base flags and adds three agent-specific lookups on the same set.
 */
using Minotra.CCT.WCF;

namespace Minotra.CCT.ProxyLayer
{
    // ITerminalConnectionCapabilities

    #region Class TermConnCapabilitiesProxy

    internal class TermConnCapabilitiesProxy : CapabilitiesProxy, ITerminalConnectionCapabilities
    {
        /// <summary>
        /// The capability set is handed to the base class unchanged; every property below reads it
        /// through _caps.
        /// </summary>
        public TermConnCapabilitiesProxy(CCTResourceCapabilities caps)
            : base(caps)
        {
        }

        #region ITerminalConnectionCapabilities

        /// <summary>
        /// Each flag maps to exactly one capability name, so the string must match the name the
        /// server puts in the set.
        /// </summary>
        public bool CanAnswer
        {
            get 
            { 
                return this._caps.IsSet("Answer"); 
            }
        }

        public bool CanHold
        {
            get 
            {
                return this._caps.IsSet("Hold"); 
            }
        }

        public bool CanUnhold
        {
            get
            {
                return this._caps.IsSet("Unhold"); 
            }
        }

        public bool CanGenerateDTMF
        {
            get 
            { 
                return this._caps.IsSet("GenerateDTMF"); 
            }
        }

        /// <summary>
        /// Blind transfer has its own flag, separate from the two-step transfer flags below.
        /// </summary>
        public bool CanBlindTransfer
        {
            get 
            {
                return this._caps.IsSet("BlindTransfer"); 
            }
        }

        /// <summary>
        /// Starting and completing a transfer are checked as separate names, so each step can be
        /// allowed on its own.
        /// </summary>
        public bool CanInitiateTransfer
        {
            get 
            { 
                return this._caps.IsSet("InitiateTransfer"); 
            }
        }

        public bool CanCompleteTransfer
        {
            get 
            { 
                return this._caps.IsSet("CompleteTransfer"); 
            }
        }

        /// <summary>
        /// Conference flags follow the same split into initiate and complete steps as transfers.
        /// </summary>
        public bool CanInitiateConference
        {
            get 
            { 
                return this._caps.IsSet("InitiateConference"); 
            }
        }

        public bool CanCompleteConference
        {
            get 
            {
                return this._caps.IsSet("CompleteConference"); 
            }
        }

        public bool CanConsult
        {
            get 
            { 
                return this._caps.IsSet("Consult"); 
            }
        }

        public bool CanMute
        {
            get 
            { 
                return this._caps.IsSet("Mute"); 
            }
        }

        public bool CanJoinConference
        {
            get 
            { 
                return this._caps.IsSet("JoinConference"); 
            }
        }
       
        #endregion
    }

    #endregion

    // IAgentTerminalConnection

    #region Class AgentTermConnCapabilitiesProxy

    internal class AgentTermConnCapabilitiesProxy : TermConnCapabilitiesProxy, IAgentTerminalConnectionCapabilities
    {
        /// <summary>
        /// Forwards the set unchanged; the agent flags below read the same _caps as the inherited
        /// ones.
        /// </summary>
        public AgentTermConnCapabilitiesProxy(CCTResourceCapabilities caps)
            : base(caps)
        {
        }

        #region IAgentTerminalConnectionCapabilities

        public bool CanEmergency
        {
            get 
            {
                return this._caps.IsSet("Emergency"); 
            }
        }

        /// <summary>
        /// Getting and setting an activity code are separate capabilities, so reading may be
        /// allowed while setting is not.
        /// </summary>
        public bool CanGetActivityCode
        {
            get 
            { 
                return this._caps.IsSet("GetActivityCode"); 
            }
        }

        public bool CanSetActivityCode
        {
            get 
            {
                return this._caps.IsSet("SetActivityCode"); 
            }
        }
    
        #endregion
    }

    #endregion
}
