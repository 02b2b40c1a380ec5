/*
 * Checks that porter_stem becomes callable through AddLSX or through InitLSX reading a config's
 * lsx line, and that a missing extension is a LOAD error.
 */
using Xunit;

// Native extensions: one loaded by name, and those a config file names.
public class ExtensionTests
{
    // porter_stem/2 is defined (not autoloaded) and stems
    static void Stems(LogicServer ls)
    {
        // CallStr answers nonzero on success, so this proves porter_stem/2 exists before calling
        // it.
        Assert.NotEqual(0, ls.CallStr("current_predicate(porter_stem/2)"));
        int t = ls.CallStr("porter_stem(running, X)");
        Assert.Equal("run", ls.GetStrArg(t, 2));
    }

    [Fact]
    public void AddLSXLoadsAnExtensionByName()
    {
        using LogicServer ls = EngineTests.Open();
        ls.AddLSX("foreign(porter_stem)");
        Stems(ls);
    }

    [Fact]
    public void InitLSXLoadsTheExtensionsOfTheConfigFile()
    {
        using LogicServer ls = new LogicServer();
        ls.Init(EngineTests.Write("name = test\nlsx = foreign(porter_stem)\n"));
        // After Init alone the extension is not there yet; only InitLSX loads it.
        Assert.Equal(0, ls.CallStr("current_predicate(porter_stem/2)"));
        ls.InitLSX();
        Stems(ls);
    }

    [Fact]
    public void AnExtensionThatIsNotThereIsALoadError()
    {
        using LogicServer ls = EngineTests.Open();
        LSException e = Assert.Throws<LSException>(() => ls.AddLSX("foreign(no_such_lsx)"));
        Assert.Equal((int)exLSTYPE.LOAD, e.GetExceptType());
        Assert.Contains("no_such_lsx", e.Message);
    }
}
