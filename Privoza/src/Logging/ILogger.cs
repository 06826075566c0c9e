/*
 * Declares logging of errors, from exceptions or any object, and of trace messages.
 */
using System;

namespace Privoza.Logging
{
    public interface ILogger
    {
        void Error(Exception ex);

        void Error(System.Object message);

        void Trace(System.Object message);
    }
}
