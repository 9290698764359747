/*
 * Logging contract with info, warn, error and debug levels. The generic overloads take a type
 * argument T alongside the message or exception. IfTracing hands a callback an ITraceLogger whose
 * only member writes debug messages, so debug text can be built inside that callback.
 */
using System;
namespace Ixrovik
{
    public interface ITraceLog
    {
        void Info<T>(string message);

        void Info(string message);

        void Error<T>(string message);

        void Error(string message);

        void Error<T>(Exception exception);

        void Error(Exception exception);

        void Error<T>(string message, Exception exception);

        void Error(string message, Exception exception);

        void Warn<T>(string message);

        void Warn<T>(string message, Exception exception);

        void Warn(string message);

        void Warn(string message, Exception exception);

        void Debug<T>(string message);
       
        void IfTracing<T>(Action<ITraceLogger> action);
        
    }

    public interface ITraceLogger
    {
        void Debug(string message);
       
    }

}
