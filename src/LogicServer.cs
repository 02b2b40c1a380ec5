/*
 * Wraps one native engine handle behind managed methods. Each method copies its strings to ANSI
 * memory, calls the matching Module1 entry, frees the copies, and turns error codes into an
 * LSException built on the same handle. The handle is null until Init and after a successful
 * Close, so Init must run before the other calls. AddPred registers a C# delegate by keeping its
 * GCHandles in a native DExtPred record on EpList. The engine passes that record back to the
 * static PredCallback, and Cleanup releases the records once the engine is closed.
 */
using System;
using System.Runtime.InteropServices;

//------------------------------------
	public unsafe partial class LogicServer : IDisposable
    {
        /// <summary>
        /// Engine handle, passed unchanged to every Module1 call and to each LSException this class
        /// throws.
        /// </summary>
        private void* m_eng;
        /// <summary>
        /// Head of a singly linked list of native DExtPred records, newest first, with one record
        /// per AddPred call. Only Cleanup frees them.
        /// </summary>
        private DExtPred* EpList;

//------------------------------------
        public unsafe LogicServer() {
            m_eng = null;
            EpList = null;
            return;
        }

//------------------------------------
        public override string ToString() {
            return ((int)m_eng).ToString();
        }

//------------------------------------
        public void Init( string config ) {
            unsafe {
                void* e;
                sbyte* config_ptr;
                // StringToHGlobalAnsi makes a zero-terminated ANSI copy on the unmanaged heap.
                // Here and in the other wrappers it is freed with FreeHGlobal right after the
                // native call returns, before any exception is thrown.
                config_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(config);
                // An empty text names no config file. The handle is kept even when the engine
                // refuses the config file, so the exception can read the error from it.
                int rc = Module1.lsInitA(&e, config_ptr);
                Marshal.FreeHGlobal((IntPtr)config_ptr);
                m_eng = e;
                if (rc != 0) {
                    throw new LSException(m_eng);
                }
            }
            return;
        }

//------------------------------------
        public void InitLSX() {
            // Any nonzero code counts as an error here; unlike Main, 0 is the only success value.
            if (Module1.lsInitLSX(m_eng, null) != 0) { // pDATA=null
                throw new LSException(m_eng);
            }
            return;
        }

//------------------------------------
        public void AddLSX( string s ) {
            unsafe {
                sbyte* s_ptr;
				s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                int rc = Module1.lsAddLSXA(m_eng, s_ptr, null); // pDATA=null
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                if (rc != 0) {
                    throw new LSException(m_eng);
                }
            }
            return;
        }

//------------------------------------
        public void Load( string xplfile ) {
            unsafe {
                sbyte* file_ptr;
                file_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(xplfile);
                int rc = Module1.lsLoadA(m_eng, file_ptr);
                Marshal.FreeHGlobal((IntPtr)file_ptr);
                if (rc != 0) {
                    throw new LSException(m_eng);
                }
            }
            return;
        }

//------------------------------------
        public int Main() {
            // Codes 0 and 1 are both normal outcomes and are handed back as they are; any other
            // value is read as an error and thrown.
            int rc = Module1.lsMain(m_eng);
            switch (rc) {
                case 0:
                case 1:
                    return rc;
                default:
                    throw new LSException(m_eng);
            }
        }

//------------------------------------
        public void Reset() {
            if (Module1.lsReset(m_eng) != 0) {
                throw new LSException(m_eng);
            }
            return;
        }

//------------------------------------
        public void Close() {
            // m_eng is cleared only after lsClose reports success; if it throws, the handle stays
            // set.
            if (Module1.lsClose(m_eng) != 0) {
                throw new LSException(m_eng);
            }
            m_eng = null;
            return;
        }
        
//------------------------------------
        public int CallStr( string s ) {
            unsafe {
                int rc, term;
                sbyte* s_ptr;
                s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                // term is an out value filled by lsCallStrA and read only in the rc 1 branch,
                // where it is returned in place of the code.
                rc = Module1.lsCallStrA(m_eng, &term, s_ptr);
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                // Same 0/1 rule as Main: 1 answers the goal term with its bindings, and the call
                // stays open for Redo.
                switch (rc) {
                    case 0:
                        return 0;
                    case 1:
                        return term;
                    default:
                        throw new LSException(m_eng);
                }
            }
        }

//------------------------------------
        public int Redo() {
            // Continues the call left open by CallStr, with the same rule as Main: 0 and 1 are
            // returned and other codes throw.
            int rc = Module1.lsRedo(m_eng);
            switch (rc) {
                case 0:
                case 1:
                    return rc;
                default:
                    throw new LSException(m_eng);
            }
        }

//------------------------------------
        public int ClearCall() {
            int rc = Module1.lsClearCall(m_eng);
            switch (rc) {
                case 0:
                case 1:
                    return rc;
                default:
                    throw new LSException(m_eng);
            }
        }

//------------------------------------
        public void Asserta(int term) {
            // term is an engine term handle, such as the one CallStr returns, not a C# object; any
            // nonzero code throws.
            if (Module1.lsAsserta(m_eng, term) != 0) {
                throw new LSException(m_eng);
            }
            return;
        }

//------------------------------------
        public void Assertz(int term) {
            if (Module1.lsAssertz(m_eng, term) != 0) {
                throw new LSException(m_eng);
            }
            return;
        }

//------------------------------------
        public int Retract(int term) {
            // Retract hands back 0 or 1 as results, so 0 here is not an error; only other codes
            // throw.
            int rc = Module1.lsRetract(m_eng, term);
            switch (rc) {
                case 0:
                case 1:
                    return rc;
                default:
                    throw new LSException(m_eng);
            }
        }

//------------------------------------
        public void AssertaStr( string s ) {
            unsafe {
                sbyte* s_ptr;
                s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                int rc = Module1.lsAssertaStrA(m_eng, s_ptr);
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                if (rc != 0) {
                    throw new LSException(m_eng);
                }
            }
            return;
        }

//------------------------------------
        public void AssertzStr(string s) {
            unsafe {
                sbyte* s_ptr;
                s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                int rc = Module1.lsAssertzStrA(m_eng, s_ptr);
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                if (rc != 0) {
                    throw new LSException(m_eng);
                }
            }
            return;
        }

//------------------------------------
        public int RetractStr( string s ) {
            unsafe {
                int rc;
                sbyte* s_ptr;
                s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                // Unlike AssertaStr and AssertzStr, this text form treats 1 as a result too rather
                // than as an error.
                rc = Module1.lsRetractStrA(m_eng, s_ptr);
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                switch (rc) {
                    case 0:
                    case 1:
                        return rc;
                    default:
                        throw new LSException(m_eng);
                }
            }
        }

//------------------------------------
        public string TermToStr(int term, int len) {
            unsafe {
                sbyte* chars;
                // The buffer has len+1 bytes while the engine is told len, which leaves room for
                // the terminating zero; StrTermLen can supply len. Example: len 5 allocates 6
                // bytes.
                chars = (sbyte*)Module1.malloc((uint)(len+1));
                if (Module1.lsTermToStrA(m_eng, term, chars, len) != 0) {
                    Module1.free(chars);
                    throw new LSException(m_eng);
                }
                // The bytes up to the first zero are copied into a managed string before the
                // native buffer is freed.
                string s = new string(chars);
                Module1.free(chars);
                return s;
            }
        }

//------------------------------------
        public string TermToStrQ(int term, int len) {
            unsafe {
                sbyte* chars;
                chars = (sbyte*)Module1.malloc((uint)(len+1));
                if (Module1.lsTermToStrQA(m_eng, term, chars, len) != 0) {
                    Module1.free(chars);
                    throw new LSException(m_eng);
                }
                string s = new string(chars);
                Module1.free(chars);
                return s;
            }
        }

//------------------------------------
        public int StrTermLen(int term) {
            int len = Module1.lsStrTermLen(m_eng, term);
            // -1 marks an error. Callers in this class add 1 to other values for the terminating
            // zero when they size buffers.
            if (len == -1) {
                throw new LSException(m_eng);
            }
            return len;
        }

//------------------------------------
        public int GetTermType(int term) {
            int t = (int)Module1.lsGetTermType(m_eng, term);
            // pERR (-1) from the native type call is the error mark; other pLSTYPE values come
            // back to the caller as plain ints.
            if (t == (int)pLSTYPE.pERR) {
                throw new LSException(m_eng);
            }
            return t;
        }

//------------------------------------
        public string GetStrTerm(int term) {
            unsafe {
                sbyte* buffer;
                // dASTR asks lsGetTerm to write the term as text into buffer, which is sized as
                // lsStrTermLen plus one byte for the terminator.
                buffer = (sbyte*)Module1.malloc((uint)(Module1.lsStrTermLen(m_eng, term)+1));
                if (Module1.lsGetTerm(m_eng, term, dLSTYPE.dASTR, buffer) != 0) {
                    Module1.free(buffer);
                    throw new LSException(m_eng);
                }
                string s = new string(buffer);
                Module1.free(buffer);
                return s;
            }
        }

//------------------------------------
        public void AddPred( string name, int arity, PrologPredicate pred ) {
            unsafe {
                sbyte* name_ptr;
                // The record is native memory that the engine hands back to PredCallback. Its
                // GCHandles keep the delegate alive until Cleanup frees them.
                DExtPred* ep = (DExtPred*)Module1.malloc((uint)sizeof(DExtPred));
                // GCHandle.Alloc makes a normal handle, and ToIntPtr turns it into a plain number
                // that can sit in native memory; PredCallback turns it back with FromIntPtr.
                ep->pred = GCHandle.ToIntPtr(GCHandle.Alloc(pred));
                // This handle lets the static callback find the instance, and it keeps this object
                // reachable for as long as the record holds it.
                ep->server = GCHandle.ToIntPtr(GCHandle.Alloc(this));
                // The record is linked in before lsAddPredA runs, so Cleanup frees it even if
                // registration fails and throws.
                ep->next = EpList;
                EpList = ep;
                name_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(name);
                // &PredCallback is a function pointer to the UnmanagedCallersOnly method, and ep
                // comes back to it as its data argument.
                int rc = Module1.lsAddPredA(m_eng, name_ptr, arity, &PredCallback, ep);
                Marshal.FreeHGlobal((IntPtr)name_ptr);
                if (rc != 0) {
                    throw new LSException(m_eng);
                }
            }
            return;
        }

//------------------------------------
        // The one native callback of every added predicate, a static method, so it stays
        // alive. An exception must not cross the native engine, so it fails the call.
        [UnmanagedCallersOnly]
        private static int PredCallback(void* data) {
            DExtPred* ep = (DExtPred*)data;
            try {
                // Both handles are resolved on each call, and the predicate's bool becomes 1 for
                // true and 0 for false.
                PrologPredicate pred = (PrologPredicate)GCHandle.FromIntPtr(ep->pred).Target;
                return pred((LogicServer)GCHandle.FromIntPtr(ep->server).Target) ? 1 : 0;
            } catch (Exception) {
                return 0;
            }
        }

//------------------------------------
        public string GetStrParm(int num) {
            unsafe {
                sbyte* buffer;
                // Parameter num is read as text into a buffer sized as lsStrParmLen plus one byte
                // for the terminator.
                buffer = (sbyte*)Module1.malloc((uint)(Module1.lsStrParmLen(m_eng, num)+1));
                if (Module1.lsGetParm(m_eng, num, dLSTYPE.dASTR, buffer) != 0) {
                    Module1.free(buffer);
                    throw new LSException(m_eng);
                }
                string s = new string(buffer);
                Module1.free(buffer);
                return s;
            }
        }

//------------------------------------
        public int GetParmType(int num) {
            // Same error rule as GetTermType: pERR throws, and any other type is returned as an
            // int.
            int t = (int)Module1.lsGetParmType(m_eng, num);
            if (t == (int)pLSTYPE.pERR) {
                throw new LSException(m_eng);
            }
            return t;
        }

//------------------------------------
        public int StrParmLen(int num) {
            // Same -1 error mark as StrTermLen, here for parameter num.
            int len = Module1.lsStrParmLen(m_eng, num);
            if (len == -1) {
                throw new LSException(m_eng);
            }
            return len;
        }

//------------------------------------
        public int UnifyStrParm(int num, string s) {
            unsafe {
                int rc;
                sbyte* s_ptr;
                s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                // dASTR unifies the text as a string. UnifyAtomParm passes dAATOM for the same
                // text instead.
                rc = Module1.lsUnifyParm(m_eng, num, dLSTYPE.dASTR, s_ptr);
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                switch (rc) {
                    case 0:
                    case 1:
                        return rc;
                    default:
                        throw new LSException(m_eng);
                }
            }
        }

//------------------------------------
        public int UnifyAtomParm(int num, string s) {
            unsafe {
                int rc;
                sbyte* s_ptr;
                s_ptr = (sbyte*)Marshal.StringToHGlobalAnsi(s);
                // Same text and code rules as UnifyStrParm, but the text is passed with dAATOM.
                rc = Module1.lsUnifyParm(m_eng, num, dLSTYPE.dAATOM, s_ptr);
                Marshal.FreeHGlobal((IntPtr)s_ptr);
                switch (rc) {
                    case 0:
                    case 1:
                        return rc;
                    default:
                        throw new LSException(m_eng);
                }
            }
        }

//------------------------------------
        public int GetArgType(int term, int num) {
            // Type of argument num of term, with pERR treated as an error.
            int t = (int)Module1.lsGetArgType(m_eng, term, num);
            if (t == (int)pLSTYPE.pERR) {
                throw new LSException(m_eng);
            }
            return t;
        }

//------------------------------------
        public int StrArgLen(int term, int num) {
            int len = Module1.lsStrArgLen(m_eng, term, num);
            if (len == -1) {
                throw new LSException(m_eng);
            }
            return len;
        }

//------------------------------------
        public string GetStrArg(int term, int num) {
            unsafe {
                sbyte* buffer;
                // The length is checked for -1 before the buffer is allocated, so a failed length
                // lookup throws without touching malloc.
                int len = Module1.lsStrArgLen(m_eng, term, num);
                if (len == -1) {
                    throw new LSException(m_eng);
                }
                buffer = (sbyte*)Module1.malloc((uint)(len+1));
                if (Module1.lsGetArg(m_eng, term, num, dLSTYPE.dASTR, buffer) != 0) {
                    Module1.free(buffer);
                    throw new LSException(m_eng);
                }
                string s = new string(buffer);
                Module1.free(buffer);
                return s;
            }
        }

//------------------------------------
        public int GetTail(int listterm) {
            // The result is returned as the native call gives it; no value here is treated as an
            // error.
            return Module1.lsGetTail(m_eng, listterm);
        }

//------------------------------------
        public int ARulesRegisterRuntime(uint Method, string ProxyNames, string RuntimeID) {
            unsafe {
                int result;
                sbyte* ProxyNames_ptr, RuntimeID_ptr;
                IntPtr strIntPtr, runIntPtr;
                strIntPtr = Marshal.StringToHGlobalAnsi(ProxyNames);
                ProxyNames_ptr = (sbyte*)strIntPtr.ToPointer();
                runIntPtr = Marshal.StringToHGlobalAnsi(RuntimeID);
                RuntimeID_ptr = (sbyte*)runIntPtr.ToPointer();
                // Unlike the other wrappers, this one returns the native code to the caller
                // instead of turning it into an LSException.
                result = Module1.RegisterRuntime(m_eng, Method, ProxyNames_ptr, RuntimeID_ptr);
                // Casting the sbyte* pointers back to IntPtr gives the same addresses as strIntPtr
                // and runIntPtr, so both ANSI copies are freed.
                Marshal.FreeHGlobal((IntPtr)ProxyNames_ptr);
                Marshal.FreeHGlobal((IntPtr)RuntimeID_ptr);
                return result;
            }
        }

//------------------------------------
        private void Cleanup() {
            // Close runs only while a handle is set, so a later Cleanup after a successful Close
            // skips it.
            if (m_eng != null) {
                Close();
            }
            // The records are released only after the engine is closed, as it may still call them.
            while (EpList != null) {
                // Each record's two GCHandles are freed before the record itself, which lets the
                // delegate and server be collected; EpList ends up null.
                DExtPred* ep = EpList;
                EpList = ep->next;
                GCHandle.FromIntPtr(ep->pred).Free();
                GCHandle.FromIntPtr(ep->server).Free();
                Module1.free(ep);
            }
            return;
        }

//------------------------------------
        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs only on Dispose(true); with disposing false nothing is released.
            if (disposing)
            {
                Cleanup();
            }
        }

//------------------------------------
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to run a finalizer for this object, since Cleanup has already
            // run.
            GC.SuppressFinalize(this);
        }

//------------------------------------
    }  // public class LogicServer
