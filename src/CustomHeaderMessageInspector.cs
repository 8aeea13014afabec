using System.Collections.Generic;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace OpcServerProxy
{
	/// <summary>
	/// Dispatch inspector that adds a fixed set of HTTP headers to every reply and leaves requests
	/// untouched.
	/// </summary>
	public class CustomHeaderMessageInspector : System.ServiceModel.Dispatcher.IDispatchMessageInspector
	{
		// Store the required headers
		private Dictionary<string, string> requiredHeaders;

		// Constructor to initialize the required headers
		public CustomHeaderMessageInspector(Dictionary<string, string> headers)
		{
			// A null argument becomes an empty dictionary, so replies then go out with no extra
			// headers.
			requiredHeaders = headers ?? new Dictionary<string, string>();
		}

		// Method to process the incoming request
		public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
		{
			// Because null is returned here, correlationState in BeforeSendReply is always null.
			return null; // No correlation state needed
		}

		// Method to process the outgoing response
		public void BeforeSendReply(ref Message reply, object correlationState)
		{
			// Access the outgoing response headers
			HttpResponseMessageProperty respProperty = reply.Properties["httpResponse"] as HttpResponseMessageProperty;

			// Add headers to the response
			foreach (var header in requiredHeaders)
			{
				respProperty.Headers.Add(header.Key, header.Value);
			}
		}
	}
}
