using System;

namespace BCAXInterface.BCAMarshal.To
{
    internal class Managed
    {
        /// <summary>
        /// Converts a C-Style char* to a .Net String
        /// </summary>
        /// <param name="in"></param>
        /// <returns></returns>
        public static unsafe string String(sbyte* @in)
        {
            // The context is disposed when this block exits, which releases anything it registered
            // for cleanup after the string has been copied into a managed string.
            using (msclr.interop.marshal_context ctx = new msclr.interop.marshal_context())
            {
                return ctx.ConvertFromNative(@in);
            }
        }
    }

    internal class Unmanaged
    {
    }
}
