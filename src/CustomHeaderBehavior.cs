/*
 * Registers itself as a WCF behavior extension so an endpoint's configuration can attach it, and
 * on the service side adds a message inspector built with three fixed CORS header pairs to that
 * endpoint's dispatch runtime. The client, binding-parameter and validation hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace OpcServerProxy
{
	// Puts CustomHeaderMessageInspector on the endpoint that names it in App.config, with the headers
	// that let a page from another origin call the service.
	public class CustomHeaderBehavior : BehaviorExtensionElement, IEndpointBehavior
	{
		public override Type BehaviorType
		{
			get { return typeof(CustomHeaderBehavior); }
		}

		protected override object CreateBehavior()
		{
			return new CustomHeaderBehavior();
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			// The inspector is added only on the dispatch side, so it sees this service's replies.
			// The endpoint tests expect exactly these three values on both GET and POST replies.
			endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CustomHeaderMessageInspector(new Dictionary<string, string>
			{
				{ "Access-Control-Allow-Origin", "*" },
				{ "Access-Control-Allow-Methods", "GET, POST" },
				{ "Access-Control-Allow-Headers", "Content-Type" }
			}));
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
		}

		public void Validate(ServiceEndpoint endpoint)
		{
		}
	}
}
