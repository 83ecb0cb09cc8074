using System;
using System.Windows.Forms;
using AldeDor.Domain;

namespace AldeDor
{
    static class Program
    {
        /// <summary>
        /// Usage: NotenChecker USER PASSWORD. The XML goes to standard output, states and errors to
        /// standard error. The message loop ends once the check is over: back in NOTHING after it
        /// began (after the logout), or in LOGIN_FAILED.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool started = false;
            NotenChecker checker = new NotenChecker(
                xml => Console.WriteLine(xml),
                state =>
                {
                    Console.Error.WriteLine(state);
                    if (state == NotenChecker.checkStates.LOGIN_FAILED || (started && state == NotenChecker.checkStates.NOTHING))
                        Application.Exit();
                },
                text => Console.Error.WriteLine(text));
            checker.User = args[0];
            checker.Pass = args[1];
            started = true;
            checker.Check();
            Application.Run();
        }
    }
}
