/*
 * Exception for exporter errors, created only inside the assembly, optionally wrapping a cause.
 */
using System;

namespace ElteRo
{
    public class ExporterException : Exception
    {
        internal ExporterException(string message) : base(message) { }
        internal ExporterException(string message, Exception innerException) : base(message, innerException) { }
    }
}
