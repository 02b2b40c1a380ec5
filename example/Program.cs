using System;

// Opens an engine, loads hello.pl, runs its main, walks a query's solutions with Redo,
// and catches the error of a file that isn't there.
using (LogicServer ls = new LogicServer())
{
    ls.Init("");
    ls.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "hello.pl"));
    Console.WriteLine("main: " + ls.Main());
    int term = ls.CallStr("colour(X)");
    for (int more = term == 0 ? 0 : 1; more == 1; more = ls.Redo())
    {
        Console.WriteLine("colour: " + ls.GetStrArg(term, 1));
    }
    try
    {
        ls.Load("missing.pl");
    }
    catch (LSException e)
    {
        Console.WriteLine("caught: kind " + (exLSTYPE)e.GetExceptType() + ", code " + e.GetRC() + ", " + e.Message);
    }
}
