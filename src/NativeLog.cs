/*
 * Writes diagnostic lines to System.Diagnostics.Trace with a fixed prefix. Failure adds the
 * exception's type and message, plus those of its immediate inner exception when there is one.
 */
using System;
using System.Diagnostics;

namespace PelriZo.InSitu
{
    /// <summary>
    /// Diagnostics, written to Trace, for failures the user cannot otherwise see.
    /// </summary>
    internal static class NativeLog
    {
        private const string Prefix = "PelriZo: ";

        public static void Failure(string context, Exception exception)
        {
            Trace.WriteLine(Prefix + context + " -> " + Describe(exception));
        }

        public static void Notice(string message)
        {
            Trace.WriteLine(Prefix + message);
        }

        private static string Describe(Exception exception)
        {
            if (exception == null)
            {
                return "(sans exception)";
            }

            string message = exception.GetType().Name + ": " + exception.Message;
            // Only one level of inner exception is reported, so deeper causes are left out.
            Exception inner = exception.InnerException;
            return inner == null ? message : message + " <- " + inner.GetType().Name + ": " + inner.Message;
        }
    }
}
