/*
 * Registers C# callbacks with AddPred by name and arity. When Prolog calls one, it reads its
 * arguments through the Parm methods, which count from 1, and it succeeds or fails by its bool
 * result.
 */
using System.Collections.Generic;
using Xunit;

// Predicates written in C#, called from Prolog, reading and answering their arguments.
public class PredicateTests
{
    static bool Greet(LogicServer ls)
    {
        string name = ls.GetStrParm(1);
        // StrParmLen(1) is the length of the first argument's text, so greet(world, X) gives
        // "hello world 5". The answer is unified as a string, and true is returned only if
        // unification worked.
        return ls.UnifyStrParm(2, "hello " + name + " " + ls.StrParmLen(1)) == 1;
    }

    [Fact]
    public void PredicateIsCalledByAQueryAndByMain()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AddPred("greet", 2, Greet);
        int t = ls.CallStr("greet(world, X)");
        Assert.Equal("hello world 5", ls.GetStrArg(t, 2));
        Assert.Equal((int)pLSTYPE.pSTR, ls.GetArgType(t, 2));
        // The second argument is already bound to another string, so unification fails and the
        // query answers 0.
        Assert.Equal(0, ls.CallStr("greet(world, \"bye\")"));

        ls.Load(EngineTests.Write("main :- greet(bob, X), X == \"hello bob 3\".\n"));
        Assert.Equal(1, ls.Main());
    }

    [Fact]
    public void ParmTypesAndAtomAnswers()
    {
        using LogicServer ls = EngineTests.Open();
        List<int> types = new List<int>();
        ls.AddPred("kinds", 4, s => {
            for (int i = 1; i <= 3; i++) types.Add(s.GetParmType(i));
            return s.UnifyAtomParm(4, "done") == 1;
        });
        int t = ls.CallStr("kinds(a, 1, _, X)");
        Assert.Equal(new[] { (int)pLSTYPE.pATOM, (int)pLSTYPE.pINT, (int)pLSTYPE.pVAR }, types);
        Assert.Equal((int)pLSTYPE.pATOM, ls.GetArgType(t, 4));
        Assert.Equal("done", ls.GetStrArg(t, 4));
    }

    [Fact]
    public void FalsePredicateFailsAndParmCallsOutsideThrow()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AddPred("never", 1, s => false);
        Assert.Equal(0, ls.CallStr("never(x)"));
        // Called after the query has finished, the Parm methods throw with kind API.
        LSException e = Assert.Throws<LSException>(() => ls.GetStrParm(1));
        Assert.Equal((int)exLSTYPE.API, e.GetExceptType());
        Assert.Throws<LSException>(() => ls.GetParmType(1));
    }
}
