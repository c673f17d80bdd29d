/*
 * Carries a received message's client id, channel and parsed JSON data to event handlers; all
 * three are fixed at construction.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SharpBayeux
{
	public class MessageReceivedArgs : EventArgs
	{
		public string ClientId { get; private set; }
		public string Channel { get; private set; }
		public JToken Data { get; private set; }

        public MessageReceivedArgs(string clientId, string channel, JToken data)
			: base()
		{
			ClientId = clientId;
			Channel = channel;
			Data = data;
		}
	}
}
