/*
 * REST endpoints, hosted by WebServiceHost, over the OPC tag cache and write queue. Each operation
 * first checks the optional JSONP callback name. Reads come from OpcCacheProxy, and writes are
 * queued on OpcDataReaderWriter.WriteQueue for the worker thread. Each operation returns its body
 * as a stream: plain JSON, or callback(json); when a callback is given. StartListener opens the
 * static monitorHost, and HostingConfiguration.Stop closes it.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using BitFactory.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using OpcDataAccess.Common;
using System.Threading;
using System.Linq;

namespace OpcServerProxy
{
	public class OpcDaProxyService : IOpcDaProxyService
	{
		private const string LogCategory = "OpcDaProxyService";
		internal static WebServiceHost monitorHost;

		/// <summary>
		/// An empty callback means plain JSON. Otherwise it must be a dotted identifier:
		/// "app.onData" passes, but "alert(1)" sets 400 and the caller returns a null body.
		/// </summary>
		private static bool IsAcceptedCallbackName(string callbackFunctionName)
		{
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
				return true;
			if (Regex.IsMatch(callbackFunctionName.Trim(), @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$"))
				return true;
			OutgoingWebResponseContext rsp = WebOperationContext.Current.OutgoingResponse;
			rsp.StatusCode = HttpStatusCode.BadRequest;
			rsp.StatusDescription = "Invalid request; callback function name is not a valid identifier";
			return false;
		}

		/// <summary>
		/// Failures are logged and rethrown so HostingConfiguration.Start can signal stop and fail
		/// the start.
		/// </summary>
		internal static void StartListener()
		{

			try
			{
				monitorHost = new WebServiceHost(typeof(OpcDaProxyService));
				monitorHost.Open();
				ConfigLogger.Instance.LogCritical(LogCategory, "Monitor endpoint listening");

			}
			catch (Exception ex)
			{

				ConfigLogger.Instance.LogCritical(LogCategory, ex);
				throw;
			}
		}

		public System.IO.Stream ReadTagSet(string name, string callbackFunctionName, string includeServerAlias)
		{
			ConfigLogger.Instance.LogDebug(LogCategory, "ReadTagSet: name=" + name + " callbackfunc=" + callbackFunctionName + " includeServerAlias=" + includeServerAlias);
			if (!IsAcceptedCallbackName(callbackFunctionName))
				return null;
			// A missing tag set name ends the request with 406 and no body.
			if (string.IsNullOrEmpty(name))
			{
				OutgoingWebResponseContext rsp = WebOperationContext.Current.OutgoingResponse;
				rsp.StatusCode = HttpStatusCode.NotAcceptable;
				rsp.StatusDescription = "Invalid request; no name = null; no tagset name specified";
				return null;
			}
			// Defaulting to "N" makes OpcCacheProxy use bare aliases without the server prefix.
			if (string.IsNullOrEmpty(includeServerAlias))
				includeServerAlias = "N";
			string tmp = OpcCacheProxy.ReadTagSet(name.ToLower(), includeServerAlias);

			OutgoingWebResponseContext ctx = WebOperationContext.Current.OutgoingResponse;


			// Set Response headers
			ctx.Headers.Add(HttpResponseHeader.CacheControl, "public");
			// Marks the response as publicly cacheable and stamps it with the current local time.
			ctx.LastModified = DateTime.Now;

			ctx.StatusCode = System.Net.HttpStatusCode.OK;
			// Write out the Response body
			string s;
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
			{
				s = tmp;
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
			}
			else
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";
				// Wraps the JSON as a call, e.g. callback "cb" gives cb({...});.
				s = string.Format("{0}({1});", callbackFunctionName, tmp);
			}
			return new MemoryStream(Encoding.UTF8.GetBytes(s));

		}

		public Stream ReadTags(OpcServerProxy.Domain.TagReadRequest rq, string callbackFunctionName)
		{
			ConfigLogger.Instance.LogDebug(LogCategory, $"ReadTags: TagReadRequest={rq?.TagList?.Length} callbackFunctionName={callbackFunctionName}");
			if (!IsAcceptedCallbackName(callbackFunctionName))
				return null;
			// A missing request or tag list ends the request with 500 and no body.
			if (rq == null || rq.TagList == null)
			{
				OutgoingWebResponseContext rsp = WebOperationContext.Current.OutgoingResponse;
				rsp.StatusCode = HttpStatusCode.InternalServerError;
				rsp.StatusDescription = "Invalid request; no TagReadRequest provided";
				return null;
			}
			string tmp = OpcCacheProxy.ReadTags(rq.TagList.ToList());

			OutgoingWebResponseContext ctx = WebOperationContext.Current.OutgoingResponse;


			// Set Response headers
			ctx.Headers.Add(HttpResponseHeader.CacheControl, "public");
			ctx.LastModified = DateTime.Now;

			ctx.StatusCode = HttpStatusCode.OK;
			// Write out the Response body
			string s;
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
			{
				s = tmp;
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
			}
			else
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";
				s = string.Format("{0}({1});", callbackFunctionName, tmp);
			}
			return new MemoryStream(Encoding.UTF8.GetBytes(s));
			
		}

		public Stream WriteTags(Domain.TagWriteRequest rq, string callbackFunctionName)
		{
			ConfigLogger.Instance.LogDebug(LogCategory, $"WriteTags: TagWriteRequest={rq?.Tag}:{rq?.Value} callbackFunctionName={callbackFunctionName}");
			if (!IsAcceptedCallbackName(callbackFunctionName))
				return null;
			OpcServerProxy.Domain.TagWriteRequestEventArgs rqEvent = new Domain.TagWriteRequestEventArgs();

			rqEvent.Request = rq;
			// Each request gets its own manual-reset handle named by a new Guid and travels with
			// the queued args; this thread then blocks for up to 10000 ms.
			rqEvent.WaitHandle = SyncEventFactory.OpenOrCreate(Guid.NewGuid().ToString(), false, EventResetMode.ManualReset);
			OpcDataReaderWriter.WriteQueue.Enqueue(rqEvent);

			//Wait for the event to complete
			bool completed = rqEvent.WaitHandle.WaitOne(10000);
			// On timeout only the local result becomes a failure; the request is not removed from
			// WriteQueue here.
			if(!completed)
			{
				rqEvent.Result = new Domain.TagWriteRequestResult() { Success = false, ErrorMessage = "Timeout waiting for write operation" };
			}
			else
			{
				rqEvent.WaitHandle.Dispose();
				// Covers a signal that arrives without any Result set.
				if(rqEvent.Result == null)
				{
					rqEvent.Result = new Domain.TagWriteRequestResult() { ErrorMessage = "Undetermined write result", Success = false };
				}

			}




			// Write out the Response body
			string s = "";
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
			{
				s = JsonConvert.SerializeObject(rqEvent.Result);
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";

			}
			else
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";

                s = string.Format("{0}({1});", callbackFunctionName, JsonConvert.SerializeObject(rqEvent.Result));
			}

			// This body is encoded as ISO-8859-1 bytes, so characters outside Latin-1 become '?'.
			Encoding iso = Encoding.GetEncoding("ISO-8859-1");
			byte[] isoBytes = iso.GetBytes(s);

			return new MemoryStream(isoBytes);
		}

		public Stream WriteTagsAsync(Domain.TagWriteRequest rq, string callbackFunctionName)
		{
			ConfigLogger.Instance.LogDebug(LogCategory, $"WriteTagsAsync: TagWriteRequest={rq?.Tag}:{rq?.Value} callbackFunctionName={callbackFunctionName}");
			if (!IsAcceptedCallbackName(callbackFunctionName))
				return null;
			OpcServerProxy.Domain.TagWriteRequestEventArgs rqEvent = new Domain.TagWriteRequestEventArgs();

			rqEvent.Request = rq;
			// Without a wait handle the caller returns at once; Queued true only reports that the
			// request was enqueued, not that it was written.
			rqEvent.WaitHandle = null;
			OpcDataReaderWriter.WriteQueue.Enqueue(rqEvent);

			var rp = new { Queued = true };
			// Write out the Response body
			string s = "";
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
			{
				s = JsonConvert.SerializeObject(rp);

			}
			else
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";

				s = string.Format("{0}({1});", callbackFunctionName, JsonConvert.SerializeObject(rp));
			}




			return new MemoryStream(Encoding.UTF8.GetBytes(s));
		}

		public Stream TagSets(string callbackFunctionName)
		{
			ConfigLogger.Instance.LogDebug(LogCategory, "TagSets: callbackFunctionName=" + callbackFunctionName);
			if (!IsAcceptedCallbackName(callbackFunctionName))
				return null;
			// Distinct lowercased set names in the order first seen.
			System.Collections.Generic.List<string> tmp = OpcCacheProxy.GetTagSets();

			
			string s;
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
				s = JsonConvert.SerializeObject(tmp);
			}
			else
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";

				s = string.Format("{0}({1});", callbackFunctionName, JsonConvert.SerializeObject(tmp));
			}
			return new MemoryStream(Encoding.UTF8.GetBytes(s));
		}

		public Stream Tags(string callbackFunctionName)
		{
			ConfigLogger.Instance.LogDebug(LogCategory, "Tags: callbackFunctionName=" + callbackFunctionName);
			if (!IsAcceptedCallbackName(callbackFunctionName))
				return null;
			// Distinct aliases taken from every cached tag.
			System.Collections.Generic.List<string> tmp = OpcCacheProxy.GetTags();


			string s;
			if (string.IsNullOrWhiteSpace(callbackFunctionName))
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
				s = JsonConvert.SerializeObject(tmp);
			}
			else
			{
				WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";

				s = string.Format("{0}({1});", callbackFunctionName, JsonConvert.SerializeObject(tmp));
			}
			return new MemoryStream(Encoding.UTF8.GetBytes(s));
		}
	}
}
