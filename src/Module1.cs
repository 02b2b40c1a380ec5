/*
 * Declares the types and native entry points that LogicServer and LSException share. These are the
 * PrologPredicate delegate a C# predicate implements, enums for error kinds, term types and data
 * kinds, and the DExtPred callback record. Module1 holds the imports from the lsapi library, plus
 * malloc and free from libc for the buffers the wrappers fill.
 */
using System.Runtime.InteropServices;


    // delegate arules calls in order to call .NET prolog call back
    // This is a delegate type, from which you can create a delegate object that can encapsulate a method with a specific signature. A delegate object encapsulates a callable entity.
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool PrologPredicate(LogicServer ls);

    /// <summary>
    /// Error kinds as lsGetExceptType returns them. The members have no explicit values, so they
    /// count from BADENG = 0 up to UNKNOWN = 9, and the 0 that GetExceptType returns for a null
    /// handle has the same number as BADENG.
    /// </summary>
    public enum exLSTYPE
    {
      BADENG,
      ABORT,
      INTERNAL,
      FATAL,
      INIT,
      API,
      LOAD,
      EXEC,
      READ,
      UNKNOWN,
    };

    /// <summary>
    /// Term types returned by lsGetTermType, lsGetArgType and lsGetParmType. The wrappers treat
    /// pERR = -1 as failure and pass every other value to callers as a plain int.
    /// </summary>
    public enum pLSTYPE
    {
      pERR   = -1,
      pATOM  = 0,
      pINT   = 1,
      pSTR   = 2,
      pFLOAT = 3,
      pSTRUCT= 4,
      pLIST  = 5,
      pTERM  = 6,
      pADDR  = 7,
      pVAR   = 8,
      pWSTR  = 9,
      pWATOM = 10,
      pREAL  = 11,
    };

    /// <summary>
    /// Data kinds that tell lsGetTerm, lsGetArg, lsGetParm and lsUnifyParm how to read or write the
    /// value at p. The wrappers here use dASTR for text and dAATOM for atoms.
    /// </summary>
    public enum dLSTYPE
    {
      dAATOM = 0,
      dASTR  = 1,
      dINT   = 2,
      dLONG  = 3,
      dSHORT = 4,
      dFLOAT = 5,
      dDOUBLE= 6,
      dADDR  = 7,
      dTERM  = 8,
      dWSTR  = 9,
      dWATOM = 10,
      dMOD   = 11,
      dGOAL  = 12,
    };

    // the record of one predicate added from C#, chained on LogicServer.EpList: GCHandles of
    // the delegate and of its LogicServer, which the engine hands back to the callback
    internal unsafe struct DExtPred
    {
      /// <summary>
      /// GCHandle values stored as native-size integers, so the record can live in malloc'd memory.
      /// </summary>
      public nint pred;
      public nint server;
      /// <summary>
      /// Next older record; null ends the list.
      /// </summary>
      public DExtPred* next;
    };

    // the native engine's calls
    internal static unsafe class Module1
    {
      /// <summary>
      /// void** e receives the new engine handle, which Init stores even when the code is nonzero.
      /// </summary>
      [DllImport("lsapi")] public static extern int lsInitA(void** e, sbyte* config);
      [DllImport("lsapi")] public static extern int lsInitLSX(void* e, void* data);
      [DllImport("lsapi")] public static extern int lsAddLSXA(void* e, sbyte* name, void* data);
      [DllImport("lsapi")] public static extern int lsLoadA(void* e, sbyte* file);
      [DllImport("lsapi")] public static extern int lsMain(void* e);
      [DllImport("lsapi")] public static extern int lsReset(void* e);
      [DllImport("lsapi")] public static extern int lsClose(void* e);
      [DllImport("lsapi")] public static extern int lsCallStrA(void* e, int* term, sbyte* s);
      [DllImport("lsapi")] public static extern int lsRedo(void* e);
      [DllImport("lsapi")] public static extern int lsClearCall(void* e);
      [DllImport("lsapi")] public static extern int lsAsserta(void* e, int term);
      [DllImport("lsapi")] public static extern int lsAssertz(void* e, int term);
      [DllImport("lsapi")] public static extern int lsRetract(void* e, int term);
      [DllImport("lsapi")] public static extern int lsAssertaStrA(void* e, sbyte* s);
      [DllImport("lsapi")] public static extern int lsAssertzStrA(void* e, sbyte* s);
      [DllImport("lsapi")] public static extern int lsRetractStrA(void* e, sbyte* s);
      [DllImport("lsapi")] public static extern int lsTermToStrA(void* e, int term, sbyte* s, int len);
      [DllImport("lsapi")] public static extern int lsTermToStrQA(void* e, int term, sbyte* s, int len);
      [DllImport("lsapi")] public static extern int lsStrTermLen(void* e, int term);
      [DllImport("lsapi")] public static extern pLSTYPE lsGetTermType(void* e, int term);
      [DllImport("lsapi")] public static extern int lsGetTerm(void* e, int term, dLSTYPE type, void* p);
      [DllImport("lsapi")] public static extern pLSTYPE lsGetArgType(void* e, int term, int num);
      [DllImport("lsapi")] public static extern int lsStrArgLen(void* e, int term, int num);
      [DllImport("lsapi")] public static extern int lsGetArg(void* e, int term, int num, dLSTYPE type, void* p);
      [DllImport("lsapi")] public static extern int lsGetTail(void* e, int term);
      /// <summary>
      /// delegate* unmanaged&lt;void*, int&gt; matches PredCallback: the record pointer comes in
      /// and an int result goes out.
      /// </summary>
      [DllImport("lsapi")] public static extern int lsAddPredA(void* e, sbyte* name, int arity, delegate* unmanaged<void*, int> f, void* data);
      [DllImport("lsapi")] public static extern int lsGetParm(void* e, int num, dLSTYPE type, void* p);
      [DllImport("lsapi")] public static extern int lsStrParmLen(void* e, int num);
      [DllImport("lsapi")] public static extern pLSTYPE lsGetParmType(void* e, int num);
      [DllImport("lsapi")] public static extern int lsUnifyParm(void* e, int num, dLSTYPE type, void* p);
      [DllImport("lsapi")] public static extern int RegisterRuntime(void* e, uint method, sbyte* proxies, sbyte* id);
      [DllImport("lsapi")] public static extern int lsGetExceptRC(void* e);
      [DllImport("lsapi")] public static extern exLSTYPE lsGetExceptType(void* e);
      [DllImport("lsapi")] public static extern int lsGetExceptLineno(void* e);
      [DllImport("lsapi")] public static extern int lsGetExceptMsgA(void* e, sbyte* s, int len);
      /// <summary>
      /// Memory from malloc must go back through free, as every wrapper here does; FreeHGlobal is
      /// used only for the StringToHGlobalAnsi copies. The uint sizes the wrappers pass widen to
      /// nuint.
      /// </summary>
      [DllImport("libc")] public static extern void* malloc(nuint size);
      [DllImport("libc")] public static extern void free(void* p);
    }
