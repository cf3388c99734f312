/*
 * Collects objects in a list and, when the context is disposed, calls Dispose on each one that
 * implements IDisposable, in insertion order. context_node_base is a shared base class carrying a
 * static flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace msclr
{
    namespace interop
    {
        class context_node_base
        {
        public static Boolean _Needs_Context = true;
        public context_node_base()
        {
        }
    }

        class marshal_context : IDisposable
        {
        /// <summary>
        /// Objects that are not IDisposable may sit in the list; they are skipped at cleanup.
        /// </summary>
        internal readonly LinkedList<Object> _clean_up_list = new LinkedList<Object>();

        public marshal_context()
        {
        }

        protected virtual void Dispose (Boolean disposing) {
            if (disposing)
            {
                do_cleanups();
            }
        }

        void do_cleanups()
        {
            // The list is never cleared, so a second Dispose calls Dispose on every entry again.
            foreach (Object t in _clean_up_list)
            {
                IDisposable disp_obj = t as IDisposable;
                if (disp_obj != null)
                {
                    disp_obj.Dispose();
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        }
    }
}
