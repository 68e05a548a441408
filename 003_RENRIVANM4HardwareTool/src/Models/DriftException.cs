/*
 * An exception type that carries only a message and no other data.
 */
using System;

namespace RENRIVAN.M4HardwareTool.Models
{
    class DriftException : Exception
    {
        public DriftException(string errorMessage) : base(errorMessage) { }
    }

}
