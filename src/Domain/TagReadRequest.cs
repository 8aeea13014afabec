/*
 * Carries the JSON bodies of read and write requests and the outcome of a queued write. A write
 * request pairs Tag and Value by index. Its event args pass through the write queue, where the
 * polling loop fills Result and then signals WaitHandle so a waiting caller can read it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace OpcServerProxy.Domain
{
    public class TagReadRequest
    {
        public String[] TagList { get; set; }
    }

    public class TagWriteRequest
    {
        /// <summary>
        /// These are tag aliases, not item paths. The array must match Value in length or the whole
        /// request fails.
        /// </summary>
        public String[] Tag { get; set; }
        public String[] Value { get; set; }

    }
    public class TagWriteRequestEventArgs
    {
        public TagWriteRequestEventArgs()
        {
            Result = new TagWriteRequestResult();
        }
        public TagWriteRequest Request { get; set; }
        public EventWaitHandle WaitHandle { get; set; }

        public TagWriteRequestResult Result { get; set; }
    }
    public class TagWriteRequestResult
    {
        public TagWriteRequestResult()
        {
            Results = new List<TagWriteResult>();
        }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<TagWriteResult>Results {get;set;}
    }
    public class TagWriteResult
    {
        public string Tagname { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

}
