// Stand-in for the maker's tools library (DebugEx): asserts and traces go to standard error.
using System;

namespace Obdetra
{
    public static class DebugEx
    {
        public static void Assert(string Message, params bool[] Flags)
        {
            Write("Assert", Message);
        }

        public static void Assert(bool Condition, string Message)
        {
            if (!Condition)
                Write("Assert", Message);
        }

        public static void Assert(Exception Ex, string Message)
        {
            Write("Assert", Message + ": " + Ex);
        }

        /// <summary>The only member that throws.</summary>
        public static void AssertAndThrow(string Message)
        {
            Write("Assert", Message);
            throw new InvalidOperationException(Message);
        }

        public static void TraceWarning(string Message)
        {
            Write("Warning", Message);
        }

        public static void TraceError(Exception Ex, string Message)
        {
            Write("Error", Message + ": " + Ex);
        }

        public static void TraceErrorException(this Exception Ex)
        {
            Write("Error", Ex.ToString());
        }

        private static void Write(string Kind, string Message)
        {
            Console.Error.WriteLine(Kind + ": " + Message);
        }
    }
}
