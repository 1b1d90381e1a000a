// Replacement for SerializableException from the maker's Torrimex.RemotingCommon library.
using System;
using System.Runtime.Serialization;

namespace Torrimex.RemotingCommon
{
    /// <summary>
    /// Carries the type name, message and stack trace of any exception across the remoting
    /// boundary, where the original exception type may not be serializable or known to the client.
    /// </summary>
    [Serializable]
    public class SerializableException : Exception
    {
        private readonly string _OriginalStackTrace;

        private SerializableException(Exception exception)
            : base(exception.GetType().FullName + ": " + exception.Message)
        {
            _OriginalStackTrace = exception.StackTrace;
        }

        protected SerializableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _OriginalStackTrace = info.GetString("OriginalStackTrace");
        }

        public override string StackTrace
        {
            get { return _OriginalStackTrace; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("OriginalStackTrace", _OriginalStackTrace);
        }

        public static SerializableException ConvertException(Exception exception)
        {
            return new SerializableException(exception);
        }
    }
}
