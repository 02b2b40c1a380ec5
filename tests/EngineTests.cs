/*
 * Tests of a LogicServer's life cycle and error kinds. Open and Write are reused by the other test
 * classes: Write puts program text in a new temporary file, and Open calls Init with an empty
 * config path and then loads that file. The tests check that Reset lets an engine run again after
 * an error, and that closed, disposed or uninitialised engines fail Main with BADENG.
 */
using System.IO;
using Xunit;

// Open, load, run, reset, close, dispose, engine errors and runtime registration.
public class EngineTests
{
    // a Prolog file with this text, for Load and Init
    public static string Write(string text)
    {
        // GetTempFileName creates a new empty file with a unique name, so each call gives a
        // separate file.
        string file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        return file;
    }

    // an engine opened with no config file, and the program loaded when one is given
    public static LogicServer Open(string program = null)
    {
        LogicServer ls = new LogicServer();
        ls.Init("");
        if (program != null) ls.Load(Write(program));
        return ls;
    }

    [Fact]
    public void MainAnswersOneWhenItSucceedsAndZeroWhenItFails()
    {
        using LogicServer ok = Open(":- assertz(seen(directive)).\nmain :- seen(directive), write(hi), nl.\n");
        using LogicServer no = Open("main :- fail.\n");
        // The directive in ok's text runs during Load, so seen(directive) already holds when main
        // checks it.
        Assert.NotEqual("0", ok.ToString());
        Assert.Equal(1, ok.Main());
        Assert.Equal(0, no.Main());
    }

    [Fact]
    public void EngineErrorsCarryTheirKindLineAndMessage()
    {
        using LogicServer ls = new LogicServer();
        LSException init = Assert.Throws<LSException>(() => ls.Init("/no/such/config.cfg"));
        Assert.Equal((int)exLSTYPE.INIT, init.GetExceptType());
        ls.Reset();

        LSException load = Assert.Throws<LSException>(() => ls.Load("/no/such/prog.pl"));
        Assert.Equal((int)exLSTYPE.LOAD, load.GetExceptType());
        Assert.NotEqual(0, load.GetRC());
        Assert.Contains("/no/such/prog.pl", load.Message);

        // The third line, c(( ., cannot be read, and GetReadLineno reports 3, counting lines from
        // 1.
        LSException read = Assert.Throws<LSException>(() => ls.Load(Write("a.\nb.\nc(( .\nd.\n")));
        Assert.Equal((int)exLSTYPE.READ, read.GetExceptType());
        Assert.Equal(3, read.GetReadLineno());

        ls.Load(Write("main :- X is foo + 1, write(X).\n"));
        LSException exec = Assert.Throws<LSException>(() => ls.Main());
        Assert.Equal((int)exLSTYPE.EXEC, exec.GetExceptType());
        Assert.Contains("foo", exec.GetMessage());
    }

    [Fact]
    public void ResetClearsTheErrorAndTheEngineStillRuns()
    {
        using LogicServer ls = Open("main.\n");
        // The exception was caught before Reset, yet its GetRC is expected to read 0 afterwards.
        LSException e = Assert.Throws<LSException>(() => ls.Load("/no/such/prog.pl"));
        ls.Reset();
        Assert.Equal(0, e.GetRC());
        Assert.Equal(1, ls.Main());
    }

    [Fact]
    public void ClosedDisposedOrUnopenedEnginesThrowBadEng()
    {
        LogicServer closed = Open("main.\n");
        closed.Close();
        LogicServer disposed = Open("main.\n");
        disposed.Dispose();
        // The three cases are Close, Dispose and a LogicServer on which Init was never called;
        // each gives code 0 and an empty message.
        foreach (LogicServer ls in new[] { closed, disposed, new LogicServer() })
        {
            LSException e = Assert.Throws<LSException>(() => ls.Main());
            Assert.Equal(0, e.GetRC());
            Assert.Equal((int)exLSTYPE.BADENG, e.GetExceptType());
            Assert.Equal("", e.Message);
        }
    }

    [Fact]
    public void RuntimeRegistrationIsRefused()
    {
        using LogicServer ls = Open("main.\n");
        Assert.NotEqual(0, ls.ARulesRegisterRuntime(1, "proxy", "runtime-id"));
        Assert.Equal(1, ls.Main());
    }
}
