#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.ServiceModel;


namespace Minotra.CCT.WCF
{
    /// <summary>
    /// Defines the callback interface for CCT WCF events.This is the core of CCT and WCF integration.
    /// </summary>
    public interface ICCTSessionCallback
    {
        /// <summary>
        /// Informs this client about an event that occurred in CCT.
        /// </summary>
        /// <param name="sender">The ID of the CCT resource which caused the event</param>
        /// <param name="eventArgs">An object describing what happened</param>
        [ServiceKnownType(typeof(List<CCTIntrinsic>))]
        [ServiceKnownType(typeof(List<String>))]
        [ServiceKnownType(typeof(CCTResourceDescription))]
        [ServiceKnownType(typeof(CCTResourceCapabilities))]
        [ServiceKnownType(typeof(CCTResourceState))]
        [ServiceKnownType(typeof(CCTReadyStatus))]
        [ServiceKnownType(typeof(CCTMessageWaiting))]
        [ServiceKnownType(typeof(CCTUserNotification))]
        [ServiceKnownType(typeof(CCTServerEndpoint))]
        [OperationContract(IsOneWay = true)]
        void OnEvent(System.Guid sender, CCTEvent eventArgs);


        /// <summary>
        /// Informs client of resources created on  session logins 
        /// </summary>
        /// <param name="resList">List of resource descriptions created for session</param>
        [OperationContract(IsOneWay = true)]
        void CreateSessionResources(List<CCTResourceDescription> resList);


        /// <summary>
        /// Informs client of resource setup progress by logged in user
        /// </summary>
        /// <param name="success">If session setup of required resources has completed</param>
        /// <param name="message">Informational message for result of setup</param>
        [OperationContract(IsOneWay = true)]
        void SessionSetupComplete(bool success, String message);


        /// <summary>
        /// The CCT server informs clients when new CodeObgjects are added,
        /// most probably due to an administrative update in CCMA/CCMO. 
        /// </summary>
        /// <param name="codes">Contains the new code objects.</param>
        [OperationContract(IsOneWay = true)]
        void AddCodes(List<CCTCode> codes);


        /// <summary>
        /// The CCT server informs clients when one ore more CodeObgjects are removed,
        /// most probably due to an administrative update in CCMA/CCMO. 
        /// </summary>
        /// <param name="codes">Contains the removed code objects.</param>
        [OperationContract(IsOneWay = true)]
        void RemoveCodes(List<CCTCode> codes);

    }
}
#pragma warning restore 1591
