/*
 * Callback bound to one member id, whose result slots are filled from JSON text, raw bytes or an
 * error message. Call raises CallInvokation when results are missing or dynamic, then returns a
 * live view of the slots. Responses stored by event handlers before Call returns therefore show up
 * in the returned view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class SingleCallback : Callback, ICallback
    {
        internal event EventHandler CallInvokation;

        public SingleCallback()
            : base()
        { }

        public SingleCallback(Callback callback, CallbackId parameterId)
            : base(callback)
        {
            this.MemberId = parameterId;
        }

        public CallbackId MemberId { get; set; }

        public void AddErrorResponse(string message)
        {
            foreach (CallbackType cb in this.Result.Values)
            {
                cb.AddErrorResponse(message);
            }
        }

        public void AddResponse(string response)
        {
            // Reply keys with no matching slot are ignored, and a JSON null reply stores nothing.
            if (JsonConvert.DeserializeObject<CallbackResponse>(response) is CallbackResponse resp)
            {
                foreach (KeyValuePair<string, object> item in resp.Result)
                {
                    if (this.Result.ContainsKey(item.Key))
                    {
                        this.Result[item.Key].AddResponse(item.Value);
                    }
                }
            }
        }

        public void AddResponse(byte[] response)
        {
            // The same bytes go to every binary slot, and ExpectedSize only grows: an estimate of
            // 384 becomes 1000 when a 1000-byte reply arrives.
            foreach (CallbackType cb in this.Result.Where(res => res.Value.IsBinary).Select(c => c.Value))
            {
                cb.AddResponse(response);
                if (this.ExpectedSize < (uint)response.Length)
                {
                    this.ExpectedSize = (uint)response.Length;
                }
            }
        }

        private static readonly IReadOnlyDictionary<string, object> EMPTY_RESULT = new ReadOnlyDictionary<string, object>(new Dictionary<string, object>());

        public virtual string GetArguments()
        {
            return JsonConvert.SerializeObject(this.Arguments);
        }

        public IReadOnlyDictionary<string, object> Call()
        {
            // With no result slots, the event still fires and a shared empty dictionary is
            // returned.
            if (this.Result == null)
            {
                this.CallInvokation?.Invoke(this, EventArgs.Empty);
                return EMPTY_RESULT;
            }
            // Static slots that already hold a response skip the event and reuse the stored
            // values.
            if (this.Result.Values.Any(c => c.IsDynamic || c.Response == null))
            {
                this.CallInvokation?.Invoke(this, EventArgs.Empty);
            }
            return new CallbackResponseCollection(this.Result);
        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        public override string ToString(bool lineFeed)
        {
            string sep = lineFeed ? "\n\t" : " ";

            return base.ToString(lineFeed) + sep + this.MemberId.ToString(lineFeed);
        }
    }
}
