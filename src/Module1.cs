using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Security;


    // delegate arules calls in order to call .NET prolog call back
    // This is a delegate type, from which you can create a delegate object that can encapsulate a method with a specific signature. A delegate object encapsulates a callable entity.
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool PrologPredicate(LogicServer CtrLPtr);

    /// <summary>
    /// Members take implicit values in order, from BADENG = 0 to UNKNOWN = 9. Reordering or
    /// inserting members changes every code after that point.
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

    public enum pLSTYPE
    {
      /// <summary>
      /// -1 is the value that GetTermType, GetParmType and GetArgType turn into an exception.
      /// </summary>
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

    public enum dLSTYPE
    {
      /// <summary>
      /// Values are explicit, so reordering members keeps their numbers.
      /// </summary>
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
