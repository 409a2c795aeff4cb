// Stand-in for the AppGuard that runs beside the server, not the real program: it does nothing and
// keeps running until it is stopped.
using System.Threading;

namespace AppGuard
{
    class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
