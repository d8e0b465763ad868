// Stand-in for part of nChannel's framework (the maker's, not to be had): what CloudProcessor2 calls of it.
using System;
using System.Text;

namespace nChannel.Framework.v1_0.Utilities
{
    public static class Utility
    {
        // The messages of the exception and of each inner one, a line each, for the event log.
        public static string UnwindNestedExceptions(Exception ex)
        {
            var messages = new StringBuilder();
            for (; ex != null; ex = ex.InnerException)
            {
                messages.AppendLine(ex.Message);
            }
            return messages.ToString();
        }
    }
}
