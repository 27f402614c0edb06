// Part of the Visual Studio stand-in: one small object that answers the members of Visual Studio's
// COM interfaces that a table names, and the default value for every other member.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudioStandIn
{
    internal sealed class StandIn : RealProxy, IRemotingTypeInfo
    {
        private readonly Type[] interfaces;
        private readonly Dictionary<string, Func<object[], object?>> members;

        private StandIn(Type[] interfaces, Dictionary<string, Func<object[], object?>> members)
            : base(typeof(MarshalByRefObject))
        {
            this.interfaces = interfaces;
            this.members = members;
        }

        /// <summary>
        /// A member function gets the call's arguments and may set the ones that are out or ref.
        /// </summary>
        public static T Create<T>(Dictionary<string, Func<object[], object?>> members, params Type[] more)
            => (T)new StandIn(new[] { typeof(T) }.Concat(more).ToArray(), members).GetTransparentProxy();

        public string TypeName { get; set; } = typeof(StandIn).FullName;

        // Only the listed interfaces, so checks such as "is IVsUIShell8" fail as they should.
        public bool CanCastTo(Type fromType, object o) => interfaces.Any(fromType.IsAssignableFrom);

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var method = (MethodInfo)call.MethodBase;
            var args = call.Args.ToArray();
            object? result;
            if (members.TryGetValue(method.Name, out var member))
                result = member(args);
            else if (method.Name == "GetHashCode")
                result = RuntimeHelpers.GetHashCode(this);
            else if (method.Name == "Equals")
                result = args[0] is not null && RemotingServices.IsTransparentProxy(args[0]) && RemotingServices.GetRealProxy(args[0]) == this;
            else if (method.Name == "ToString")
                result = interfaces[0].Name + " stand-in";
            else
                result = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }
    }
}
