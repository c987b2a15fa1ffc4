/*
 * The IDE's stand-in: the object model's plumbing. Every interface the add-ins call (EnvDTE,
 * VCProjectEngine, and the Office command bars and VC code model of stubs/) is handed out as a
 * DispatchProxy that forwards each call by name to a plain model object: a property X is the
 * model's get_X/set_X, a method its namesake with as many parameters. Model objects are wrapped
 * on the way out and proxies unwrapped on the way in; event accessors (add_X, remove_X) keep the
 * delegates, which Fire calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;

namespace VisualStudio
{
	/// <summary>
	/// A plain object behind one interface of the IDE.
	/// </summary>
	public abstract class Model
	{
		private object mProxy;
		private readonly Dictionary<string, List<Delegate>> mHandlers = new Dictionary<string, List<Delegate>>();

		/// <summary>
		/// The interface this object is handed out as.
		/// </summary>
		public abstract Type ComType { get; }

		public object Proxy
		{
			get
			{
				lock (mHandlers)
				{
					if (mProxy == null)
						mProxy = ComProxy.Create(ComType, this);
					return mProxy;
				}
			}
		}

		public T As<T>()
		{
			return (T)Proxy;
		}

		public void AddHandler(string sEvent, Delegate oHandler)
		{
			lock (mHandlers)
			{
				if (!mHandlers.ContainsKey(sEvent))
					mHandlers[sEvent] = new List<Delegate>();
				mHandlers[sEvent].Add(oHandler);
			}
		}

		public void RemoveHandler(string sEvent, Delegate oHandler)
		{
			lock (mHandlers)
			{
				if (oHandler != null && mHandlers.ContainsKey(sEvent))
					mHandlers[sEvent].Remove(oHandler);
			}
		}

		public int HandlerCount(string sEvent)
		{
			lock (mHandlers)
				return mHandlers.ContainsKey(sEvent) ? mHandlers[sEvent].Count : 0;
		}

		/// <summary>
		/// Calls every handler of the event in turn and returns the arguments, where a handler
		/// may have set a ref value. A handler's exception is traced, as the IDE would survive it.
		/// </summary>
		public object[] Fire(string sEvent, params object[] args)
		{
			Delegate[] handlers;
			lock (mHandlers)
				handlers = mHandlers.ContainsKey(sEvent) ? mHandlers[sEvent].ToArray() : new Delegate[0];

			object[] wrapped = args.Select(ComProxy.Wrap).ToArray();
			foreach (Delegate oHandler in handlers)
			{
				try
				{
					oHandler.DynamicInvoke(wrapped);
				}
				catch (TargetInvocationException e)
				{
					System.Diagnostics.Trace.WriteLine(sEvent + ": " + e.InnerException);
				}
			}
			return wrapped;
		}
	}

	/// <summary>
	/// Forwards an interface's calls to its model object.
	/// </summary>
	public class ComProxy : DispatchProxy
	{
		public Model Target;

		private static readonly MethodInfo sCreate = typeof(DispatchProxy).GetMethod("Create");
		private static readonly Dictionary<string, MethodInfo> sMethods = new Dictionary<string, MethodInfo>();

		private static readonly ModuleBuilder sModule = AssemblyBuilder.DefineDynamicAssembly(
			new AssemblyName("StandInInterfaces"), AssemblyBuilderAccess.Run).DefineDynamicModule("StandInInterfaces");
		private static readonly Dictionary<string, Type> sCombined = new Dictionary<string, Type>();

		/// <summary>
		/// An interface extending all the given ones, for an object that the IDE hands out under
		/// interfaces which the interop assembly does not relate (DTE and _DTE, for instance).
		/// </summary>
		public static Type Combine(params Type[] types)
		{
			string sKey = string.Join("+", types.Select(t => t.FullName));
			lock (sCombined)
			{
				Type oCombined;
				if (!sCombined.TryGetValue(sKey, out oCombined))
				{
					TypeBuilder oBuilder = sModule.DefineType("Combined" + sCombined.Count, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract);
					foreach (Type oType in types)
						oBuilder.AddInterfaceImplementation(oType);
					oCombined = oBuilder.CreateType();
					sCombined[sKey] = oCombined;
				}
				return oCombined;
			}
		}

		public static object Create(Type oType, Model oTarget)
		{
			ComProxy oProxy = (ComProxy)sCreate.MakeGenericMethod(oType, typeof(ComProxy)).Invoke(null, null);
			oProxy.Target = oTarget;
			return oProxy;
		}

		public static object Wrap(object oValue)
		{
			if (oValue is Model)
				return ((Model)oValue).Proxy;
			if (oValue != null && oValue.GetType() == typeof(object[]))
				return ((object[])oValue).Select(Wrap).ToArray();
			if (oValue is IEnumerator && !(oValue is ComProxy))
				return WrapAll((IEnumerator)oValue);
			return oValue;
		}

		private static IEnumerator WrapAll(IEnumerator oItems)
		{
			while (oItems.MoveNext())
				yield return Wrap(oItems.Current);
		}

		public static object Unwrap(object oValue)
		{
			ComProxy oProxy = oValue as ComProxy;
			return oProxy != null ? oProxy.Target : oValue;
		}

		protected override object Invoke(MethodInfo oMethod, object[] args)
		{
			bool bEvent = args.Length == 1 && typeof(Delegate).IsAssignableFrom(oMethod.GetParameters()[0].ParameterType);
			if (bEvent && oMethod.Name.StartsWith("add_"))
			{
				if (args[0] != null)
					Target.AddHandler(oMethod.Name.Substring(4), (Delegate)args[0]);
				return null;
			}
			if (bEvent && oMethod.Name.StartsWith("remove_"))
			{
				Target.RemoveHandler(oMethod.Name.Substring(7), (Delegate)args[0]);
				return null;
			}

			object[] targs = args.Select(Unwrap).ToArray();
			object oResult = null;
			try
			{
				oResult = Find(oMethod).Invoke(Target, targs);
			}
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			}

			ParameterInfo[] oParams = oMethod.GetParameters();
			for (int i = 0; i < oParams.Length; i++)
				if (oParams[i].ParameterType.IsByRef)
					args[i] = Wrap(targs[i]);
			return Convert(Wrap(oResult), oMethod.ReturnType);
		}

		/// <summary>
		/// A value of another value type than the interface returns is converted to it.
		/// </summary>
		private static object Convert(object oValue, Type oType)
		{
			if (oValue == null || !oType.IsValueType || oType.IsInstanceOfType(oValue))
				return oValue;
			if (oType.IsEnum)
				return Enum.ToObject(oType, oValue);
			if (oType == typeof(IntPtr))
				return new IntPtr(System.Convert.ToInt64(oValue));
			return System.Convert.ChangeType(oValue, oType);
		}

		/// <summary>
		/// The model's method of the same name and parameter count; with several, the one whose
		/// parameter types are the interface's.
		/// </summary>
		private MethodInfo Find(MethodInfo oMethod)
		{
			Type oType = Target.GetType();
			string sKey = oType.FullName + "|" + oMethod.DeclaringType.FullName + "|" + oMethod;
			lock (sMethods)
			{
				MethodInfo oFound;
				if (sMethods.TryGetValue(sKey, out oFound))
					return oFound;

				Type[] wanted = oMethod.GetParameters().Select(p => p.ParameterType).ToArray();
				MethodInfo[] candidates = oType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
					.Where(m => m.Name == oMethod.Name && m.GetParameters().Length == wanted.Length).ToArray();
				if (candidates.Length == 0)
					throw new NotImplementedException("The IDE stand-in has no " + oMethod.DeclaringType.Name + "." + oMethod.Name);

				oFound = candidates.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(wanted)) ?? candidates[0];
				sMethods[sKey] = oFound;
				return oFound;
			}
		}
	}
}
