// Stand-in for the objects BizTalk Server creates at run time: a property bag, and a message
// over given body bytes with its context. Used by the example and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.BizTalk.Component.Interop;
using Microsoft.BizTalk.Message.Interop;

namespace Microsoft.BizTalk.Host
{
    public class PropertyBag : IPropertyBag
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Read(string propName, out object ptrVar, int errorLog)
        {
            if (!_values.TryGetValue(propName, out ptrVar))
            {
                throw new ArgumentException("property not in bag: " + propName);
            }
        }

        public void Write(string propName, ref object ptrVar) { _values[propName] = ptrVar; }
    }

    public class Message : IBaseMessage, IBaseMessagePart
    {
        private readonly byte[] _body;
        public Message(byte[] body)
        {
            _body = body;
            Data = new MemoryStream(body, false);
            Context = new MessageContext();
        }

        public IBaseMessagePart BodyPart { get { return this; } }
        public MessageContext Context { get; private set; }
        IBaseMessageContext IBaseMessage.Context { get { return Context; } }
        public Stream Data { get; set; }

        // A stream of its own over the original bytes, so disposing it leaves Data usable.
        public Stream GetOriginalDataStream() { return new MemoryStream(_body, false); }
    }

    public class MessageContext : IBaseMessageContext
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object Read(string name, string ns)
        {
            object val;
            return _values.TryGetValue(ns + "#" + name, out val) ? val : null;
        }

        public void Write(string name, string ns, object val) { _values[ns + "#" + name] = val; }
    }
}
