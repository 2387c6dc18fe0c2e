/*
 * Holds a message for a user: a numeric code, a text and a list of token strings, sent as a data
 * contract. Both the text and the token list are kept non-null. Null input becomes an empty string
 * or an empty list, and token collections are copied in and exposed read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;

namespace Minotra.CCT.WCF
{
    [DataContract( Namespace = "Minotra.CCT.WCF")]
    public class CCTUserNotification
    {
        private int _code;
        private string _text = String.Empty;
        /// <summary>
        /// Starts empty, so Tokens always has a list to wrap even when no constructor argument sets
        /// it.
        /// </summary>
        private List<string> _tokens = new List<string>();

        public CCTUserNotification()
        {
        }

        public CCTUserNotification( int code, string text, System.Collections.ObjectModel.ReadOnlyCollection<string> tokens )
        {
            this.Code = code;

            if( text != null ) 
                this.Text = text;

            if( tokens != null ) 
                _tokens = new List<string>( tokens );
        }

        [DataMember]
        public int Code
        {
            get { return _code; }
            set { _code = value; }
        }

        [DataMember]
        public string Text
        {
            get { return _text; }
            set { _text = (value != null) ? value : String.Empty; }
        }

        [DataMember]
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Tokens
        {
            // Returns a read-only wrapper over the internal list; callers can read tokens but
            // cannot add them through it.
            get { return _tokens.AsReadOnly(); }
            set
            {
                if( value == null )
                    _tokens = new List<string>();
                else
                    _tokens = new List<string>( value );
            }
        }

        public override string ToString()
        {
            StringBuilder descr = new StringBuilder();

            descr.AppendFormat( "{0}: {1}", Code, Text );
            // Tokens is never null, so the bracket part is always written: code 5, text "x" and
            // tokens a and b give "5: x   Tokens=[a,b]", and no tokens give "5: x   Tokens=[]".
            if (Tokens != null)
            {
                descr.Append("   Tokens=[");
                
                int i = 0;
                foreach (string token in Tokens)
                {
                    if( i++ != 0 )
                        descr.Append(",");

                    descr.Append( token );
                }

                descr.Append("]");
            }

            return descr.ToString();
        }
    }
}
