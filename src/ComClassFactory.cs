using System;
using System.Runtime.InteropServices;
using Gurock.SmartInspect;
using PriviTro;

namespace PriviTro
{
	/// <summary>
	/// COM class factory that hands out a new QueueControllerClass for each CreateInstance request,
	/// exposed through IQueueController.
	/// </summary>
	internal class COMClassFactory : IClassFactory
	{
		/// <summary>
		/// Called by COM to create all instances.
		/// An instance of the requested object is created by calling the
		/// parameterless constructor for the real implementation class.
		/// </summary>
		/// <param name="pUnkOuter"></param>
		/// <param name="riid">GUID that identifies the requested interface.</param>
		/// <param name="ppvObject">receives the COM instance of the real implementation class.</param>
		public int CreateInstance(System.IntPtr pUnkOuter, ref System.Guid riid, out System.IntPtr ppvObject)
		{
            Tracing.ScriptingEngine.EnterMethod(Level.Verbose, "QueueScriptingEngine:CreateInstance");
			ppvObject = IntPtr.Zero;
			int Result = 0;
			try
			{
                Tracing.ScriptingEngine.LogString(Level.Verbose, "QueueScriptingEngine:CreateInstance called", riid.ToString());
                // Aggregation is refused with CLASS_E_NOAGGREGATION, which the catch below returns.
                if (pUnkOuter != IntPtr.Zero)
				{
                    Tracing.ScriptingEngine.LogVerbose("QueueScriptingEngine:No aggregation");
                    Marshal.ThrowExceptionForHR(ComAPI.CLASS_E_NOAGGREGATION);
                }
				// Only the IQueueController interface GUID and IUnknown are served; any other
				// interface ends in E_NOINTERFACE, logged and returned.
				if (riid == new Guid("F5B47F77-468B-45c7-A80C-6F41C99B7944") || riid == new Guid(ComAPI.guidIUnknown))
				{
                    Tracing.ScriptingEngine.LogVerbose("QueueScriptingEngine:Calling GetComInterfaceForObject");
                    ppvObject = Marshal.GetComInterfaceForObject(new QueueControllerClass(), typeof(IQueueController));
                    Tracing.ScriptingEngine.LogVerbose("QueueScriptingEngine:GetComInterfaceForObject called");
                }
				else
				{
                    Tracing.ScriptingEngine.LogVerbose("QueueScriptingEngine:No Interface");
                    Marshal.ThrowExceptionForHR(ComAPI.E_NOINTERFACE);
				}
			}
            catch (Exception e)
            {
                Tracing.ScriptingEngine.LogException("QueueScriptingEngine:CreateInstance", e);
                Result = e.HResult;
            }
            Tracing.ScriptingEngine.LeaveMethod(Level.Verbose, "QueueScriptingEngine:CreateInstance");
			// S_OK, or the HRESULT of the exception that stopped the creation; ppvObject then
			// stays IntPtr.Zero.
			return Result;
		}
		/// <summary>Not Called</summary>
		public int LockServer(System.Boolean lockIt)
		{
			return 0;
		}
	}
}
