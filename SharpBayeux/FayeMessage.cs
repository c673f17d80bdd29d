/*
 * Models the JSON messages of the Bayeux protocol: a base class with channel and id, request types
 * for handshake, connect, subscribe, unsubscribe and disconnect, and a data message. The four
 * response types each extend their request type, adding success and error fields. Every message
 * turns itself into compact camel-case JSON through Serialize. Public parameterless constructors
 * are there so a JSON deserializer can build the types.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SharpBayeux
{
    public class FayeMessage
    {
        /// <summary>
        /// Shared by every Serialize call; the camel-case resolver maps properties to
        /// lowercase-first keys, so SupportedConnectionTypes becomes supportedConnectionTypes, and
        /// no indentation is added.
        /// </summary>
        private static readonly JsonSerializerSettings JSONSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.None
        };

        protected FayeMessage(string channel, string id)
        {
            Channel = channel;
            Id = id;
        }

        // needed for generic deserialization
        public FayeMessage()
        {
        }
        public string Channel { get; set; }
        public string Id { get; set; }

        public string Serialize()
        {
            // Serializes the runtime type, so subclass fields such as ClientId are written too;
            // null properties are still written because no null handling is set.
            return JsonConvert.SerializeObject(this, JSONSerializerSettings);
        }

    }

    public class HandshakeRequestMessage : FayeMessage
    {
        // Must be this bayeux version
        internal const string BAYEUX_VERSION_1 = "1.0";

        public string Version { get; set; }
        public List<string> SupportedConnectionTypes { get; set; }

        public HandshakeRequestMessage()
        {
            
        }

        /// <summary>
        /// Copies the connection types into a new list, so later changes to the caller's collection
        /// do not reach the message; a null argument throws.
        /// </summary>
        public HandshakeRequestMessage(IEnumerable<string> supportedConnectionTypes, string id, string version = BAYEUX_VERSION_1)
            : base("/meta/handshake",id )
        {

            Version = version;
            SupportedConnectionTypes = new List<string>(supportedConnectionTypes);
        }
    }

	public class DisconnectRequestMessage : FayeMessage
	{
        public string ClientId { get; set; }

        protected DisconnectRequestMessage()
        {}

		public DisconnectRequestMessage(string clientId, string id) : base("/meta/disconnect", id)
		{
			ClientId = clientId;
		}
	}

	public class DisconnectResponseMessage : DisconnectRequestMessage
	{
		public bool Successful { get; set; }

		public DisconnectResponseMessage()
		{}
		/// <summary>
		/// Sets only Successful; Channel, Id and ClientId stay null.
		/// </summary>
		public DisconnectResponseMessage(bool successful)
		{
			Successful = successful;
		}
	}

    public class HandshakeResponseMessage : HandshakeRequestMessage
    {
        public bool Successful { get; set; }
        public string ClientId { get; set; }
        public string Error { get; set; }
    }

    public class SubscriptionRequestMessage : FayeMessage
    {
        public string ClientId { get; set; }
        public string Subscription { get; set; }

        protected SubscriptionRequestMessage()
        {}

        protected SubscriptionRequestMessage(string channel, string clientId, string subscription, string id) : base(channel, id)
        {
            ClientId = clientId;
            Subscription = subscription;
        }

        /// <summary>
        /// Targets the subscribe meta channel; UnsubscribeRequestMessage reuses the protected
        /// constructor with the unsubscribe channel instead.
        /// </summary>
        public SubscriptionRequestMessage(string clientId, string subscription, string id)
            : this(MetaChannel.Subscribe, clientId, subscription, id)
        {
        }
    }

    public class SubscriptionResponseMessage : SubscriptionRequestMessage
    {
        public bool Successful { get; set; }
        public string Error { get; set; }
    }

    public class UnsubscribeRequestMessage : SubscriptionRequestMessage
    {
        protected UnsubscribeRequestMessage()
        {}

        public UnsubscribeRequestMessage(string clientId, string subscription, string id)
            : base(MetaChannel.Unsubscribe, clientId, subscription, id)
        {
        }
    }

    public class UnsubscribeResponseMessage : UnsubscribeRequestMessage
    {
        public bool Successful { get; set; }
        public string Error { get; set; }
    }

    public class ConnectRequestMessage : FayeMessage
    {
        public string ClientId { get; set; }
        public string ConnectionType { get; set; }

        public ConnectRequestMessage(string clientId, string connectionType, string id) : base(MetaChannel.Connect, id)
        {
            ClientId = clientId;
            ConnectionType = connectionType;
        }
    }

    /// <summary>
    /// A message on a data channel; Data holds the JSON itself, so it travels as JSON and not as a
    /// string.
    /// </summary>
    public class DataMessage : FayeMessage
    {
        public string ClientId { get; set; }
        public JToken Data { get; set; }

        public DataMessage()
        {}

        public DataMessage(string channel, string clientId, string jsonData, string id) : base(channel, id)
        {
            ClientId = clientId;
            // Parses the JSON text here, so malformed input throws at construction rather than at
            // send time; a null string leaves Data null, which serializes as JSON null.
            Data = jsonData == null ? null : JToken.Parse(jsonData);
        }
    }

}
