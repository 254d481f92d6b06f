/*
 * Exception type that carries only a message; with no access modifier it is internal to this
 * assembly.
 */
using System;

namespace AsyncClient.Exceptions
{
    class DspchException : Exception
    {
        public DspchException(string msg) : base(msg)
        { }
    }


}
