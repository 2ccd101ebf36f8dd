using System;
using System.Collections.Generic;
using System.Reflection;

namespace CALDAZA.VCF35.Sequence
{
	/// <summary>
	/// Result of a sequence or of one of its steps; NoError and Success both mean it ran.
	/// </summary>
	public enum SeqCallRetCode
	{
		NoError = 0,
		Success = 0,
		NotExecuted,
		ClassNotFound,
		MethodNotFound,
		CallException,
	}

	/// <summary>
	/// How ExecSequenceEx runs a sequence.
	/// </summary>
	public enum ExecSeqSubfunction
	{
		NoneSubfunction = 0,
	}

	/// <summary>
	/// One step: an instance of OwnerClassName (made with its public parameterless constructor)
	/// whose method MethodName is called as
	/// <c>SeqBasicDataItem[] M(List&lt;PrevSequenceInfo&gt; prev, SeqStepsCallInfo seq)</c>.
	/// </summary>
	public class SeqClassCreatedStepCallInfo
	{
		private object m_Instance = null;
		private MethodInfo m_Method = null;

		public string OwnerClassName { get; private set; }
		public string MethodName { get; private set; }

		/// <summary>
		/// The class is named by its full name or its name.
		/// </summary>
		public SeqClassCreatedStepCallInfo(string ownerClassName, string methodName)
		{
			OwnerClassName = ownerClassName;
			MethodName = methodName;
		}

		/// <summary>
		/// A new step naming the same method, or null when the step names none.
		/// </summary>
		public static SeqClassCreatedStepCallInfo Duplicate(SeqClassCreatedStepCallInfo step)
		{
			if (step == null || string.IsNullOrEmpty(step.OwnerClassName) || string.IsNullOrEmpty(step.MethodName))
				return null;
			return new SeqClassCreatedStepCallInfo(step.OwnerClassName, step.MethodName);
		}

		private static Type FindClass(string name)
		{
			foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = asm.GetType(name, false);
				if (t != null) return t;
			}
			foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = asm.GetTypes(); }
				catch (ReflectionTypeLoadException) { continue; }
				foreach (Type t in types)
				{
					if (t.Name == name) return t;
				}
			}
			return null;
		}

		/// <summary>
		/// Calls the step; the class is made on the first call.
		/// </summary>
		internal SeqCallRetCode Call(List<PrevSequenceInfo> prev, SeqStepsCallInfo seq, out SeqBasicDataItem[] data, out string msg)
		{
			data = null;
			msg = null;
			if (m_Method == null)
			{
				Type t = FindClass(OwnerClassName);
				if (t == null || t.GetConstructor(Type.EmptyTypes) == null) return SeqCallRetCode.ClassNotFound;
				MethodInfo m = t.GetMethod(MethodName, new Type[] { typeof(List<PrevSequenceInfo>), typeof(SeqStepsCallInfo) });
				if (m == null || m.IsStatic || !typeof(SeqBasicDataItem[]).IsAssignableFrom(m.ReturnType)) return SeqCallRetCode.MethodNotFound;
				try
				{
					m_Instance = Activator.CreateInstance(t);
				}
				catch (Exception e)
				{
					msg = (e.InnerException ?? e).Message;
					return SeqCallRetCode.CallException;
				}
				m_Method = m;
			}
			try
			{
				data = (SeqBasicDataItem[])m_Method.Invoke(m_Instance, new object[] { prev, seq });
			}
			catch (TargetInvocationException e)
			{
				msg = e.InnerException.Message;
				return SeqCallRetCode.CallException;
			}
			return SeqCallRetCode.Success;
		}
	}
}
