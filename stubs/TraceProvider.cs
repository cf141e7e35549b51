// Stand-in for the maker's trace library, which writes to SharePoint's log and can't be had here:
// the type and the exception go to standard error.
namespace BraleTo.SharePoint.Diagnostics
{
    using System;

    public static class TraceProvider
    {
        public static void RegisterTraceProvider()
        {
        }

        public static void WriteTrace(Exception exception, Type type)
        {
            Console.Error.WriteLine(type.FullName + ": " + exception);
        }

        public static void UnregisterTraceProvider()
        {
        }
    }
}
