/*
 * Connects a native library to managed code in both directions. InitializeIta wraps six private
 * static methods in Cdecl delegates, keeps each one in a static field, and hands them to the
 * native Initialize call, which returns the object pointer that later calls need. When the native
 * side calls back, the Ita* methods turn its char pointers into strings and pass them to the
 * matching raise_ method, which invokes the public static event if anyone subscribed. Outbound
 * methods copy their strings to native memory through WithAnsi and pass them with that pointer.
 * InitializeIta must run first and FinalizeIta last.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace Intel.ItaLib
{
	public class CsLibWrapper
	{
		/// <summary>
		/// The native side calls this signature for an HTTP request: verb, resource and headers
		/// arrive null-terminated, while the content comes with an explicit length.
		/// </summary>
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		public unsafe delegate int CsItaProcessHttpRequest(UInt64 RequestId, sbyte* VerbIn, sbyte* ResourceIn, sbyte* HeadersIn, int ContentInLen, sbyte* ContentIn, CsObject* CsObj);
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		public unsafe delegate int CsItaProcessAuthTokenRequest(UInt64 RequestId, sbyte* VerbIn, sbyte* ResourceIn, sbyte* HeadersIn, int ContentInLen, sbyte* ContentIn, CsObject* CsObj);
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		public unsafe delegate int CsItaWampConnectionInit(UInt64 SessionId, UInt32 Encoding, UInt64 BaseId, sbyte* Endpoint, CsObject* CsObj);
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		public unsafe delegate int CsItaWampConnectionFinalize(UInt64 SessionId, sbyte* Details, sbyte* Reason, CsObject* CsObj);
		/// <summary>
		/// Message is untyped; ItaWampMsgReceive reads MessageLength bytes from it as signed chars.
		/// </summary>
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		public unsafe delegate int CsItaWampMsgReceive(UInt64 SessionId, UInt32 MessageLength, void* Message, CsObject* CsObj);
		/// <summary>
		/// This is the only callback with no return value, so the native side gets nothing back
		/// from a state change.
		/// </summary>
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		public unsafe delegate void CsItaOnConnectionStateChange(CpConnectionState ConnectionState, CsObject* CsObj);
		// The OnProcessHttpRequest event.
		public static event WrapperDelegateProcessHttpRequest OnProcessHttpRequest;
		// The OnProcessAuthTokenRequest event.
		public static event WrapperDelegateProcessAuthTokenRequest OnProcessAuthTokenRequest;
		// The OnWampConnectionInit event.
		public static event WrapperDelegateWampConnectionInit OnWampConnectionInit;
		// The OnWampConnectionFinalize event.
		public static event WrapperDelegateWampConnectionFinalize OnWampConnectionFinalize;
		// The OnWampMsgReceive event.
		public static event WrapperDelegateWampMsgReceive OnWampMsgReceive;
		// The OnConnStateChange event.
		public static event WrapperDelegateConnectionStateChange OnConnStateChange;
		// Raises the OnProcessHttpRequest event.
		protected static void raise_OnProcessHttpRequest(UInt64 requestId, string verb, string resource, string headers, string content)
		{
			// Reading the event into a local before the null check means an unsubscribe between
			// the check and the call cannot leave a null to invoke.
			WrapperDelegateProcessHttpRequest delegateInstance = OnProcessHttpRequest;

			if (delegateInstance != null)
			{
				delegateInstance(requestId, verb, resource, headers, content);
			}
		}

		// Raises the OnProcessAuthTokenRequest event.
		protected static int raise_OnProcessAuthTokenRequest(UInt64 requestId, string verb, string resource, string headers, string content)
		{
			WrapperDelegateProcessAuthTokenRequest delegateInstance = OnProcessAuthTokenRequest;
			// Stays 0 when no handler is subscribed; with several subscribers, the multicast
			// delegate returns the last one's value.
			int result = 0;
			if (delegateInstance != null)
			{
				result = delegateInstance(requestId, verb, resource, headers, content);
			}

			return result;
		}

		// Raises the OnWampConnectionInit event.
		protected static int raise_OnWampConnectionInit(UInt64 sessionId, UInt32 encoding, UInt64 baseId, string endpoint)
		{
			WrapperDelegateWampConnectionInit delegateInstance = OnWampConnectionInit;
			int result = 0;
			if (delegateInstance != null)
			{
				result = delegateInstance(sessionId, encoding, baseId, endpoint);
			}

			return result;
		}

		// Raises the OnWampConnectionFinalize event.
		protected static int raise_OnWampConnectionFinalize(UInt64 sessionId, string details, string reason)
		{
			WrapperDelegateWampConnectionFinalize delegateInstance = OnWampConnectionFinalize;
			int result = 0;
			if (delegateInstance != null)
			{
				result = delegateInstance(sessionId, details, reason);
			}

			return result;
		}

		// Raises the OnWampMsgReceive event.
		protected static int raise_OnWampMsgReceive(UInt64 sessionId, UInt32 messageLength, string message)
		{
			WrapperDelegateWampMsgReceive delegateInstance = OnWampMsgReceive;
			int result = 0;
			if (delegateInstance != null)
			{
				result = delegateInstance(sessionId, messageLength, message);
			}

			return result;
		}

		// Raises the OnConnStateChange event.
		protected static void raise_OnConnStateChange(ConnectionState state)
		{
			// With no subscriber the state change is dropped without notice.
			WrapperDelegateConnectionStateChange delegateInstance = OnConnStateChange;

			if (delegateInstance != null)
			{
				delegateInstance(state);
			}
		}

		// Holds the pointer to the managed delegate instances until the unmanaged code no longer needs them.
		private static CsItaProcessHttpRequest mDelegateProcessHttpRequest = null;
		// Holds the pointer to the managed delegate instances until the unmanaged code no longer needs them.
		private static CsItaOnConnectionStateChange mDelegateItaOnConnectionStateChange = null;
		// Holds the pointer to the managed delegate instances until the unmanaged code no longer needs them.
		private static CsItaProcessAuthTokenRequest mDelegateProcessAuthTokenRequest = null;
		// Holds the pointer to the managed delegate instances until the unmanaged code no longer needs them.
		private static CsItaWampConnectionInit mDelegateWampConnectionInit = null;
		// Holds the pointer to the managed delegate instances until the unmanaged code no longer needs them.
		private static CsItaWampConnectionFinalize mDelegateWampConnectionFinalize = null;
		// Holds the pointer to the managed delegate instances until the unmanaged code no longer needs them.
		private static CsItaWampMsgReceive mDelegateWampMsgReceive = null;

		/// <summary>
		/// InitializeIta keeps the native object that the library returns; mCsObject stays null.
		/// </summary>
		private static unsafe CpObject* mCpObject = null;
		private static unsafe CsObject* mCsObject = null;
		/// <summary>
		/// The delegates are stored in static fields before Initialize, so the garbage collector
		/// keeps them reachable while native code holds their function pointers; a second call
		/// overwrites both the delegates and mCpObject.
		/// </summary>
		public static unsafe void InitializeIta()
		{
			mDelegateProcessHttpRequest = new CsItaProcessHttpRequest(ItaProcessHttpRequest);
			mDelegateProcessAuthTokenRequest = new CsItaProcessAuthTokenRequest(ItaProcessAuthTokenRequest);
			mDelegateWampConnectionInit = new CsItaWampConnectionInit(ItaWampConnectionInit);
			mDelegateWampConnectionFinalize = new CsItaWampConnectionFinalize(ItaWampConnectionFinalize);
			mDelegateWampMsgReceive = new CsItaWampMsgReceive(ItaWampMsgReceive);
			mDelegateItaOnConnectionStateChange = new CsItaOnConnectionStateChange(ItaOnConnectionStateChange);
			// The returned pointer is kept for every outbound call; nothing here checks it for
			// null.
			mCpObject = NativeItaLib.Initialize(mDelegateProcessHttpRequest, mDelegateProcessAuthTokenRequest, mDelegateWampConnectionInit,
				mDelegateWampConnectionFinalize, mDelegateWampMsgReceive, mDelegateItaOnConnectionStateChange, mCsObject);
		}
		/// <summary>
		/// A null capability reaches the native side as an empty string, because WithAnsi
		/// substitutes one.
		/// </summary>
		public static unsafe int RegisterCapability(string capability)
		{
			return WithAnsi(s => NativeItaLib.RegisterCapability(mCpObject, s[0]), capability);
		}
		public static unsafe int UnregisterCapability(string capability)
		{
			return WithAnsi(s => NativeItaLib.UnregisterCapability(mCpObject, s[0]), capability);
		}
		public static unsafe int RegisterAuthenticationPath(string capability, string authenticationPath)
		{
			// Strings map to s[] in argument order: s[0] is the capability and s[1] the
			// authentication path.
			return WithAnsi(s => NativeItaLib.RegisterAuthenticationPath(mCpObject, s[0], s[1]), capability, authenticationPath);
		}
		public static unsafe int GetConnectionState()
		{
			// There are no strings to convert, so the native enum is cast straight to int.
			return (int)NativeItaLib.GetConnectionState(mCpObject);
		}
		public static unsafe int SendHttpResponse(UInt64 requestId, UInt16 statusCode, string headers, string content)
		{
			// For example, SendHttpResponse(7, 200, null, "ok") passes an empty string as s[0] and
			// "ok" as s[1]; the id and status code go through unchanged.
			return WithAnsi(s => NativeItaLib.SendHttpResponse(mCpObject, requestId, statusCode, s[0], s[1]), headers, content);
		}
		public static unsafe int SendAuthenticationResponse(UInt64 requestId, UInt16 statusCode, string headers, string content)
		{
			return WithAnsi(s => NativeItaLib.SendAuthenticationResponse(mCpObject, requestId, statusCode, s[0], s[1]), headers, content);
		}
		public static unsafe int SendWampMessage(UInt64 sessionId, string message)
		{
			return WithAnsi(s => NativeItaLib.SendWampMessage(mCpObject, sessionId, s[0]), message);
		}
		/// <summary>
		/// Receives the converted pointers in the same order as the strings given to WithAnsi.
		/// </summary>
		private unsafe delegate int NativeCall(sbyte*[] strings);
		// Hands the strings to the native library as null-terminated ANSI copies that live for the call.
		private static unsafe int WithAnsi(NativeCall call, params string[] values)
		{
			// Entries stay IntPtr.Zero until allocated, so if StringToHGlobalAnsi throws partway,
			// the finally block frees only the copies already made.
			IntPtr[] copies = new IntPtr[values.Length];
			sbyte*[] strings = new sbyte*[values.Length];
			try
			{
				for (int i = 0; i < values.Length; i++)
				{
					// Converts through the system's default ANSI code page and appends a
					// terminating zero; putting "" in place of null means the native side gets a
					// pointer to an empty string rather than a null pointer.
					copies[i] = Marshal.StringToHGlobalAnsi(values[i] ?? "");
					strings[i] = (sbyte*)copies[i];
				}
				// The buffers are freed in finally as soon as call returns, so the native code
				// must copy anything it wants to keep.
				return call(strings);
			}
			finally
			{
				foreach (IntPtr copy in copies)
				{
					if (copy != IntPtr.Zero)
						Marshal.FreeHGlobal(copy);
				}
			}
		}
		/// <summary>
		/// mCpObject is not reset here, so any call after this still passes the same pointer.
		/// </summary>
		public static unsafe void FinalizeIta()
		{
			NativeItaLib.Finalize(mCpObject);
		}
		/// <summary>
		/// The first three strings are read up to their terminating zero and the content by its
		/// given length, so the content may contain zero bytes. The method returns 0 whatever the
		/// handlers do, since the HTTP event has no return value.
		/// </summary>
		private static unsafe int ItaProcessHttpRequest(UInt64 RequestId, sbyte* VerbIn, sbyte* ResourceIn, sbyte* HeadersIn, int ContentInLen, sbyte* ContentIn, CsObject* CsObj)
		{
			string verbIn = new string(VerbIn);
			string resourceIn = new string(ResourceIn);
			string headersIn = new string(HeadersIn);
			string contentIn = new string(ContentIn, 0, ContentInLen);
			// Raise the OnProcessHttpRequest event.
			raise_OnProcessHttpRequest(RequestId, verbIn, resourceIn, headersIn, contentIn);
			return 0;
		}
		/// <summary>
		/// Unlike the HTTP callback, this one sends the subscriber's int result back to the native
		/// caller, or 0 when there is no subscriber.
		/// </summary>
		private static unsafe int ItaProcessAuthTokenRequest(UInt64 RequestId, sbyte* VerbIn, sbyte* ResourceIn, sbyte* HeadersIn, int ContentInLen, sbyte* ContentIn, CsObject* CsObj)
		{
			string verbIn = new string(VerbIn);
			string resourceIn = new string(ResourceIn);
			string headersIn = new string(HeadersIn);
			string contentIn = new string(ContentIn, 0, ContentInLen);
			// Raise the OnProcessAuthTokenRequest event.
			return raise_OnProcessAuthTokenRequest(RequestId, verbIn, resourceIn, headersIn, contentIn);
		}
		private static unsafe int ItaWampConnectionInit(UInt64 SessionId, UInt32 Encoding, UInt64 BaseId, sbyte* Endpoint, CsObject* CsObj)
		{
			string endpoint = new string(Endpoint);
			// Raise the OnWampConnectionInit event.
			return raise_OnWampConnectionInit(SessionId, Encoding, BaseId, endpoint);
		}
		private static unsafe int ItaWampConnectionFinalize(UInt64 SessionId, sbyte* Details, sbyte* Reason, CsObject* CsObj)
		{
			string details = new string(Details);
			string reason = new string(Reason);
			// Raise the OnWampConnectionFinalize event.
			return raise_OnWampConnectionFinalize(SessionId, details, reason);
		}
		/// <summary>
		/// MessageLength is cast to int for the string constructor, so a value above int.MaxValue
		/// becomes negative and the constructor throws. The handler receives the original byte
		/// count, not the string's length.
		/// </summary>
		private static unsafe int ItaWampMsgReceive(UInt64 SessionId, UInt32 MessageLength, void* Message, CsObject* CsObj)
		{
			string message = new string((sbyte*)Message, 0, (int)(MessageLength));
			// Raise the OnWampMsgReceive event.
			return raise_OnWampMsgReceive(SessionId, MessageLength, message);
		}
		/// <summary>
		/// Only ITA_CONNECTED maps to connected; every other native value reports ITA_DISCONNECTED.
		/// </summary>
		private static unsafe void ItaOnConnectionStateChange(CpConnectionState ConnectionState, CsObject* CsObj)
		{
			Intel.ItaLib.ConnectionState managedEnumValue = ((ConnectionState == CpConnectionState.ITA_CONNECTED) ? Intel.ItaLib.ConnectionState.ITA_CONNECTED : Intel.ItaLib.ConnectionState.ITA_DISCONNECTED);
			// Raise the OnConnStateChange event.
			raise_OnConnStateChange(managedEnumValue);
		}

	}
}
