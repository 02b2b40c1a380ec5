/*
 * Runs queries through CallStr, which returns a term handle for the first solution or 0 on
 * failure, and through Redo, which rebinds that handle to the next solution and answers 0 when
 * none is left. Clauses are added and removed from handles and from text, and handles are turned
 * back into text and inspected.
 */
using Xunit;

// Queries with Redo and ClearCall, clauses by term and by text, term text and inspection.
public class QueryTests
{
    [Fact]
    public void QueryIsWalkedWithRedoAndClearedEarly()
    {
        using LogicServer ls = EngineTests.Open();
        int t = ls.CallStr("member(X, [1, 2, 3])");
        Assert.Equal("1", ls.GetStrArg(t, 1));
        Assert.Equal(1, ls.Redo());
        Assert.Equal("2", ls.GetStrArg(t, 1));
        Assert.Equal(1, ls.Redo());
        Assert.Equal("3", ls.GetStrArg(t, 1));
        // There are only three members: 1, then Redo gives 2, then 3, so a third Redo returns 0.
        Assert.Equal(0, ls.Redo());
        Assert.Equal(0, ls.CallStr("member(4, [1, 2, 3])"));

        ls.CallStr("member(X, [1, 2, 3])");
        // ClearCall ends the open query, leaving nothing for Redo to continue, which is an API
        // error.
        Assert.Equal(1, ls.ClearCall());
        LSException e = Assert.Throws<LSException>(() => ls.Redo());
        Assert.Equal((int)exLSTYPE.API, e.GetExceptType());
    }

    [Fact]
    public void AssertaAndAssertzOrderAndRetractOfAQueriedTerm()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AssertzStr("n(X) :- member(X, [1, 2])");
        int t = ls.CallStr("n(X)");
        // Asserta puts n(1) in front. Redo then rebinds t to n(2), and Assertz appends it. With
        // the rule's own 1 and 2, findall gives [1,1,2,2].
        ls.Asserta(t);
        ls.Redo();
        ls.Assertz(t);
        int all = ls.CallStr("findall(X, n(X), L)");
        Assert.Equal("[1,1,2,2]", ls.GetStrArg(all, 3));

        int two = ls.CallStr("n(2)");
        // The first Retract removes the fact n(2). The second finds no such fact and answers 0,
        // and since the rule still yields 2, findall gives [1,1,2].
        Assert.Equal(1, ls.Retract(two));
        Assert.Equal(0, ls.Retract(two));
        all = ls.CallStr("findall(X, n(X), L)");
        Assert.Equal("[1,1,2]", ls.GetStrArg(all, 3));
    }

    [Fact]
    public void ClausesChangeByText()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AssertzStr("c(2)");
        ls.AssertaStr("c(1)");
        Assert.Equal("1", ls.GetStrArg(ls.CallStr("c(X)"), 1));
        Assert.Equal(1, ls.RetractStr("c(1)"));
        Assert.Equal(0, ls.RetractStr("c(1)"));
        Assert.Equal("2", ls.GetStrArg(ls.CallStr("c(X)"), 1));
    }

    [Fact]
    public void TermToStrQuotesOnlyInItsQForm()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AssertzStr("w('A b', \"s t\")");
        int t = ls.CallStr("w(X, Y)");
        // The unquoted text w(A b,s t) is 10 characters long. TermToStr cuts at the length given,
        // so 3 yields w(A, while TermToStrQ keeps both kinds of quotes.
        int len = ls.StrTermLen(t);
        Assert.Equal("w(A b,s t)", ls.TermToStr(t, len));
        Assert.Equal(10, len);
        Assert.Equal("w('A b',\"s t\")", ls.TermToStrQ(t, 20));
        Assert.Equal("w(A", ls.TermToStr(t, 3));
    }

    [Fact]
    public void TermsAreInspectedAndListsWalked()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AssertzStr("s(point, [1, b], \"c\", 2.5, _)");
        int t = ls.CallStr("s(A, B, C, D, E)");
        Assert.Equal((int)pLSTYPE.pSTRUCT, ls.GetTermType(t));
        Assert.Equal((int)pLSTYPE.pATOM, ls.GetArgType(t, 1));
        Assert.Equal((int)pLSTYPE.pLIST, ls.GetArgType(t, 2));
        Assert.Equal((int)pLSTYPE.pSTR, ls.GetArgType(t, 3));
        Assert.Equal((int)pLSTYPE.pFLOAT, ls.GetArgType(t, 4));
        Assert.Equal((int)pLSTYPE.pVAR, ls.GetArgType(t, 5));
        Assert.Equal("[1,b]", ls.GetStrArg(t, 2));
        Assert.Equal(5, ls.StrArgLen(t, 2));
        // Arguments count from 1 and s has five, so asking for a sixth throws.
        LSException e = Assert.Throws<LSException>(() => ls.GetStrArg(t, 6));
        Assert.Equal((int)exLSTYPE.API, e.GetExceptType());

        // a list goal loads the files it names; the goal is the list to walk
        string a = EngineTests.Write("p(a).\n"), b = EngineTests.Write("q(b).\n");
        // A list goal loads each file it names, which defines p(a). The handle is that list: its
        // first argument is the head and GetTail moves to the rest.
        int list = ls.CallStr("['" + a + "', '" + b + "']");
        Assert.Equal((int)pLSTYPE.pLIST, ls.GetTermType(list));
        Assert.Equal(a, ls.GetStrArg(list, 1));
        int tail = ls.GetTail(list);
        Assert.Equal(b, ls.GetStrArg(tail, 1));
        // The tail of the last cell answers 0.
        Assert.Equal(0, ls.GetTail(tail));
        Assert.Equal("p(a)", ls.GetStrTerm(ls.CallStr("p(X)")));
    }

    [Fact]
    public void QueryErrorsAreReadAndExec()
    {
        using LogicServer ls = EngineTests.Open();
        LSException read = Assert.Throws<LSException>(() => ls.CallStr("p(("));
        Assert.Equal((int)exLSTYPE.READ, read.GetExceptType());
        LSException exec = Assert.Throws<LSException>(() => ls.CallStr("X is foo + 1"));
        Assert.Equal((int)exLSTYPE.EXEC, exec.GetExceptType());
        Assert.Contains("foo", exec.Message);
    }
}
