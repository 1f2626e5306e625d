// Stand-in for the manufacturing add-on's API (ProcessForce, not to be had): how its actions report what went wrong.
using System;
using System.Collections.Generic;

namespace CylaLia.ProcessForce.API.Errors
{
    /// What kind of fault an action met: a document it needs is not there, a rule refused it, or the ERP refused to save.
    public enum ErrorType
    {
        NotFound,
        Validation,
        Erp
    }

    /// A fault an action met while it ran (its OnErrorOccured event).
    public class ProcessErrorEventArgs : EventArgs
    {
        public ProcessErrorEventArgs(ErrorType type, int code, string message)
        {
            Type = type;
            Code = code;
            Message = message;
        }

        public ErrorType Type { get; }
        public int Code { get; }
        public string Message { get; }
    }

    /// The inputs an action could not process, each with where the fault came from and its text.
    public class ObjectsWithError<T> : List<ObjectWithError<T>>
    {
        public void Add(T item, string source, string message) => Add(new ObjectWithError<T> { Object = item, Source = source, Message = message });
    }

    public class ObjectWithError<T>
    {
        public T Object { get; set; }
        public string Source { get; set; }
        public string Message { get; set; }
    }

    /// A fault the add-on's own checks raise; the actions turn it into their OnErrorOccured event.
    public class ProcessException : Exception
    {
        public ProcessException(ErrorType type, int code, string message) : base(message)
        {
            Type = type;
            Code = code;
        }

        public ErrorType Type { get; }
        public int Code { get; }
    }
}
