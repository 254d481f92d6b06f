using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Backend.Tests.Core
{
    /// <summary>An object of interface T whose properties keep what is set on them (the data interfaces have dozens of members).</summary>
    internal class InterfaceStub<T> : RealProxy
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        private InterfaceStub() : base(typeof(T)) { }

        /// <summary>
        /// When a name appears twice, the later value wins.
        /// </summary>
        public static T New(params (string Name, object Value)[] values)
        {
            var stub = new InterfaceStub<T>();
            foreach (var value in values) stub._values[value.Name] = value.Value;
            // A transparent proxy of this kind only stands for an interface or MarshalByRefObject,
            // so T has to be an interface here.
            return (T)stub.GetTransparentProxy();
        }

        /// <summary>
        /// A setter stores its argument under the property name. A getter with nothing stored
        /// returns the type's default, because returning null for a value-type return would fail
        /// when the proxy converts it. Every other call returns null.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (System.Reflection.MethodInfo)call.MethodBase;
            object result = null;
            if (method.Name.StartsWith("set_"))
            {
                _values[method.Name.Substring(4)] = call.InArgs[0];
            }
            else if (method.Name.StartsWith("get_") && !_values.TryGetValue(method.Name.Substring(4), out result) && method.ReturnType.IsValueType)
            {
                result = Activator.CreateInstance(method.ReturnType);
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
