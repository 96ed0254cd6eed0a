/*
 * Starts background threads in the multithreaded COM apartment on Windows; RunInMta waits for its
 * body to finish and rethrows any exception on the calling thread.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Obvitia.Audio.Wasapi;
internal static class ComThread
{
    public static Thread StartMta(string name, Action body)
    {
        var t = new Thread(() => body()) { IsBackground = true, Name = name };
        // Apartment state must be set before Start; other platforms skip it.
        if (OperatingSystem.IsWindows())
            t.SetApartmentState(ApartmentState.MTA);
        t.Start();
        return t;
    }
    public static void RunInMta(string name, Action body)
    {
        ExceptionDispatchInfo? exception = null;
        StartMta(name, () =>
        {
            try { body(); }
            catch (Exception e) { exception = ExceptionDispatchInfo.Capture(e); }
        }).Join();
        // Rethrowing through ExceptionDispatchInfo keeps the worker thread's original stack trace.
        exception?.Throw();
    }
}
