/*
 * Declares the web contract for the proxy: GET endpoints that list tag sets and tags and read a
 * named tag set, and POST endpoints that take JSON bodies to read or write tags. Every operation
 * takes a callback name from the query string and returns a raw Stream, so the implementation
 * writes the response body itself rather than relying on automatic serialization.
 */
using BitFactory.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpcDataAccess;
using OpcServerProxy.Domain;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace OpcServerProxy
{
    [ServiceContract]
    public interface IOpcDaProxyService
    {

        [OperationContract]
        [WebGet(UriTemplate = "TagSets?callback={callbackFunctionName}")]
        System.IO.Stream TagSets(string callbackFunctionName);


        [OperationContract]
        [WebGet(UriTemplate = "Tags?callback={callbackFunctionName}")]
        System.IO.Stream Tags(string callbackFunctionName);

        [OperationContract]
        [WebGet(UriTemplate = "ReadTagSet?name={name}&callback={callbackFunctionName}&includeServerAlias={includeServerAlias}")]
        System.IO.Stream ReadTagSet(string name, string callbackFunctionName, string includeServerAlias);

        /// <summary>
        /// The bare body style means the posted JSON maps straight onto TagReadRequest without a
        /// wrapping object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json, UriTemplate="ReadTags?callback={callbackFunctionName}")]
        System.IO.Stream ReadTags(TagReadRequest rq, string callbackFunctionName);

        /// <summary>
        /// The body maps onto TagWriteRequest, whose Tag and Value arrays must have equal lengths.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method="POST", UriTemplate="WriteTags?callback={callbackFunctionName}", RequestFormat=WebMessageFormat.Json, BodyStyle=WebMessageBodyStyle.Bare)]
        System.IO.Stream WriteTags(TagWriteRequest rq, string callbackFunctionName);
        
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "WriteTagsAsync?callback={callbackFunctionName}", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        System.IO.Stream WriteTagsAsync(TagWriteRequest rq, string callbackFunctionName);
    }
 
}
