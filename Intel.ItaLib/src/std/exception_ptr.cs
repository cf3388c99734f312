/*
 * Wraps a 16-byte opaque native value and hands its copying and destruction to native routines,
 * which take pointers to the values involved.
 */
using msclr.interop;
using std;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
	[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct exception_ptr
	{
		private long _data;

		[SpecialName]
		public unsafe static void CopyExceptionPtr(exception_ptr* target, exception_ptr* source)
		{
			NativeItaLib.__ExceptionPtrCopy(target, source);
		}

		[SpecialName]
		public unsafe static void DestroyExceptionPtr(exception_ptr* exceptionPtr)
		{
			NativeItaLib.__ExceptionPtrDestroy(exceptionPtr);
		}
	}
}
