// Stand-in for Windows' COM activation and for Visual Studio's automation server, which Mono does
// not have. It patches Mono's COM entry points with Harmony, then runs InstallToolboxControls.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using HarmonyLib;

namespace VisualStudio
{
    class Program
    {
        /// <summary>
        /// args[0] is the program's exe, the rest are the user's arguments to it.
        /// </summary>
        static int Main(string[] args)
        {
            new Harmony("VisualStudio").PatchAll();
            return AppDomain.CurrentDomain.ExecuteAssembly(args[0], args.Skip(1).ToArray());
        }
    }

    /// <summary>
    /// The type that a ProgID VisualStudio.DTE.&lt;version&gt; names, carrying that version.
    /// </summary>
    class DteType : TypeDelegator
    {
        public readonly string Version;

        public DteType(string version) : base(typeof(Dte))
        {
            Version = version;
        }
    }

    [HarmonyPatch(typeof(Type), nameof(Type.GetTypeFromProgID), new[] { typeof(string) })]
    static class GetTypeFromProgID
    {
        /// <summary>
        /// Answers null, as Windows does, for a ProgID that is not registered.
        /// </summary>
        static bool Prefix(string __0, ref Type __result)
        {
            const string prefix = "VisualStudio.DTE.";
            bool known = __0 != null && __0.Length > prefix.Length && __0.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            __result = known ? new DteType(__0.Substring(prefix.Length)) : null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Activator), nameof(Activator.CreateInstance), new[] { typeof(Type), typeof(bool) })]
    static class CreateInstance
    {
        /// <summary>
        /// Starts a new instance for a DTE type; any other type is made as before.
        /// </summary>
        static bool Prefix(Type __0, ref object __result)
        {
            if (!(__0 is DteType type))
            {
                return true;
            }
            __result = new Automation(new Dte(type.Version)).GetTransparentProxy();
            return false;
        }
    }

    [HarmonyPatch(typeof(Marshal), nameof(Marshal.ReleaseComObject))]
    static class ReleaseComObject
    {
        /// <summary>
        /// A stand-in object holds no COM reference: nothing is left to release.
        /// </summary>
        static bool Prefix(object __0, ref int __result)
        {
            if (!RemotingServices.IsTransparentProxy(__0) || !(RemotingServices.GetRealProxy(__0) is Automation))
            {
                return true;
            }
            __result = 0;
            return false;
        }
    }

    /// <summary>
    /// Lets the program hold a plain object as an EnvDTE interface: each call reaches the object's
    /// member of the same name (get_X, set_X, methods), and what the object returns is wrapped alike.
    /// </summary>
    class Automation : RealProxy, IRemotingTypeInfo
    {
        // RPC_E_SERVERCALL_RETRYLATER
        private const int RetryLater = unchecked((int)0x8001010A);

        private readonly object target;

        /// <summary>
        /// Asks the calling thread's message filter about a rejected call; see ole32.c.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int RetryRejectedCall(int tickCount, int rejectType);

        public Automation(object target) : base(typeof(MarshalByRefObject))
        {
            this.target = target;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            // A starting instance rejects the call as "retry later" (2). Only a single-threaded
            // apartment has a message filter to ask; elsewhere the call fails at once.
            int start = Environment.TickCount;
            while (Dte.Starting)
            {
                int wait = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
                    ? RetryRejectedCall(Environment.TickCount - start, 2) : -1;
                if (wait < 0)
                {
                    return new ReturnMessage(new COMException("The message filter indicated that the application is busy.", RetryLater), call);
                }
                Thread.Sleep(wait);
            }
            try
            {
                object result = target.GetType().InvokeMember(call.MethodName,
                    BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, call.Args);
                if (result != null && result.GetType().Assembly == typeof(Automation).Assembly)
                {
                    result = new Automation(result).GetTransparentProxy();
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                // The object's own exception goes back to the caller, message and all.
                return new ReturnMessage(ex.InnerException, call);
            }
        }
    }
}
