/*
 * Identifies a resource by GUID, name, type string and specialization string, and sets what the
 * holder may do through a permissions value. It is sent as a data contract. The constants list the
 * known types and specializations, which ToString joins into a label. Permissions default to All
 * in the four-argument constructor and again before deserialization, so a message without that
 * member still gets All.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF")]
    public class CCTResourceDescription
    {
        public const string SessionTypeName = "Session";
        public const string AddressTypeName = "Address";
        public const string TerminalTypeName = "Terminal";
        public const string UserTypeName = "User";
        public const string ContactTypeName = "Contact";
        public const string ConnectionTypeName = "Connection";
        public const string TermConnTypeName = "TermConn";

        /// <summary>
        /// The empty specialization adds nothing to the label ToString builds.
        /// </summary>
        public const string NoSpecialization = "";
        public const string AgentSpecialization = "Agent";
        public const string RoutePointSpecialization = "RoutePoint";
        public const string TreatmentSpecialization = "Treatment";
        public const string SupervisorSpecialization = "Supervisor";
        public const string AgentSupervisorSpecialization = "AgentSupervisor";

        private Guid _id;
        private string _name;
        private string _type;
        private string _specialization;
        private CCTResourcePermissions _permissions;

        public CCTResourceDescription()
        {
        }

        public CCTResourceDescription( Guid id, string name, string type, string specialization )
            : this( id, name, type, specialization, CCTResourcePermissions.All )
        {
			
        }

        public CCTResourceDescription( Guid id, string name, string type, string specialization, CCTResourcePermissions permissions )
        {
            _id = id;
            _name = name;
            _type = type;
            _specialization = specialization;
            _permissions = permissions;

            // A null name is replaced here but not in the copy constructor or the Name setter;
            // ToString treats a null name as an empty one.
            if( _name == null )
                _name = "Unnamed";
        }

        /// <summary>
        /// Copies every field from the source, including a null name, and this is the copy CCTEvent
        /// stores.
        /// </summary>
        public CCTResourceDescription( CCTResourceDescription source )
        {
            _id = source.ID;
            _name = source.Name;
            _type = source.Type;
            _specialization = source.Specialization;
            _permissions = source.Permissions;
        }

        [DataMember]
        public Guid ID
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember]
        public string Specialization
        {
            get { return _specialization; }
            set { _specialization = value; }
        }

        [DataMember]
        public CCTResourcePermissions Permissions
        {
            get { return _permissions; }
            set { _permissions = value; }
        }

        /// <summary>
        /// Runs before the serializer fills members. If the incoming data carries no Permissions,
        /// the field keeps All instead of the enum's default value.
        /// </summary>
        [OnDeserializing]
        private void setDefaultValues( StreamingContext c )
        {
            _permissions = CCTResourcePermissions.All;
        }

        public override string ToString()
        {
            // Specialization and type are joined with no space: "Agent" and "User" with name
            // "1001" give "AgentUser 1001". With no name the result is "AgentUser".
            if( _name != null && _name.Length > 0 )
                return _specialization + _type + " " + _name;
            else
                return _specialization + _type;
        }
    }
}
