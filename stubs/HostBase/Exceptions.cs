// Stand-in for the host exception types: MinorApplicationException (a failure the application reports and survives).
using System;

namespace Daldarix.Common.Base.Types
{
    public class MinorApplicationException : Exception
    {
        public MinorApplicationException(string message)
            : base(message)
        {
        }
    }
}
