// Stand-in for the CCT server. The real server is a contact-center telephony server that
// commands a telephone switch; it is not rebuilt. This small program hosts ICCTSession from
// Minotra.CCT.WCF over net.tcp with the toolkit's binding so that the toolkit's own code runs end
// to end. Its state lives in memory (SwitchModel), filled from a small data file (switch.xml).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Xml;
using Minotra.CCT.WCF;

namespace Minotra.CCT.Stubs
{
    /// <summary>
    /// Hosts the stand-in at net.tcp://HOST:PORT/CCT/Session and reports the configured server
    /// state (Active or Standby) to every session.
    /// </summary>
    public class CCTServer
    {
        public const int DefaultPort = 29373;

        private readonly string _host;
        private readonly int _port;
        private ServiceHost _serviceHost;

        public CCTServer(string host, int port, string state, SwitchModel model)
        {
            _host = host;
            _port = port;
            State = state;
            Model = model;
        }

        public SwitchModel Model { get; private set; }

        /// <summary>The session state reported to clients: "Active" or "Standby".</summary>
        public string State { get; private set; }

        public TextWriter Log { get; set; }

        public Uri Uri
        {
            get { return new Uri(string.Format("net.tcp://{0}:{1}/CCT/Session", _host, _port)); }
        }

        public void Start()
        {
            CustomBinding binding = new CustomBinding(new NetTcpBinding(SecurityMode.Transport, false));
            binding.Elements.Insert(binding.Elements.Count - 1, new SerializedSendBindingElement());
            ServiceHost host = new ServiceHost(new SessionService(this), Uri);
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(ICCTSession), binding, "");
            // Mono hands no operation's KnownTypes to its serializer: pass them explicitly.
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesSerializerBehavior(operation));
            }
            host.Description.Behaviors.Add(new TypedFaultBehavior());
            host.Open();
            _serviceHost = host;
        }

        /// <summary>Tells every session that the server shuts down, ends them and stops listening.</summary>
        public void Stop()
        {
            ServiceHost host = _serviceHost;
            _serviceHost = null;
            if (host == null)
                return;
            ChangeState("Shutdown");
            Model.EndAllSessions(this);
            host.Abort();
        }

        /// <summary>Changes the reported server state and tells every session of this server.</summary>
        public void ChangeState(string state)
        {
            State = state;
            Model.SendServerState(this);
        }

        internal void Write(string format, params object[] args)
        {
            TextWriter log = Log;
            if (log != null)
            {
                lock (log)
                    log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + string.Format(format, args));
            }
        }
    }

    /// <summary>Passes the operation's own KnownTypes to its serializer, which Mono does not do.</summary>
    internal sealed class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription _operation;

        public KnownTypesSerializerBehavior(OperationDescription operation)
            : base(operation)
        {
            _operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            List<Type> all = new List<Type>(_operation.KnownTypes);
            if (knownTypes != null)
                all.AddRange(knownTypes);
            return new DataContractSerializer(type, name, ns, all);
        }
    }

    /// <summary>
    /// Writes the typed faults (FaultException&lt;TDetail&gt;) itself: the fault Mono's server
    /// writes cannot be read by Mono's client. Its prefix differs from the envelope's, so that it is declared on the fault itself.
    /// </summary>
    internal sealed class TypedFaultBehavior : IServiceBehavior, IErrorHandler
    {
        private const string SoapNamespace = "http://www.w3.org/2003/05/soap-envelope";

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

        public void Validate(ServiceDescription description, ServiceHostBase host) { }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcherBase dispatcher in host.ChannelDispatchers)
                ((ChannelDispatcher)dispatcher).ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error)
        {
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            FaultException faultException = error as FaultException;
            if (faultException == null || !faultException.GetType().IsGenericType)
                return;
            object detail = faultException.GetType().GetProperty("Detail").GetValue(faultException, null);

            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("f", "Fault", SoapNamespace);
                writer.WriteStartElement("f", "Code", SoapNamespace);
                writer.WriteStartElement("f", "Value", SoapNamespace);
                writer.WriteString("f:Sender");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("f", "Reason", SoapNamespace);
                writer.WriteStartElement("f", "Text", SoapNamespace);
                writer.WriteAttributeString("xml", "lang", null, "en-US");
                writer.WriteString(faultException.Message);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("f", "Detail", SoapNamespace);
                new DataContractSerializer(detail.GetType()).WriteObject(writer, detail);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            // Mono's duplex client takes a message for a reply only by the operation's reply
            // action (the contract keeps WCF's default: the request action + "Response").
            string replyAction = OperationContext.Current.IncomingMessageHeaders.Action + "Response";
            fault = Message.CreateMessage(version, replyAction, XmlReader.Create(new StringReader(xml.ToString())));
        }
    }
}
