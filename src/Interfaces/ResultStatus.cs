/*
 * Carries the outcome of a service call as a data contract: a success flag, a message, and an
 * ExceptionDataType holding a code, a description and a source.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrator.Security.RBAC.Interfaces
{
    /// <summary>
    /// Outcome of a service call; ExceptionData is never null.
    /// </summary>
    [DataContract]
    public class ResultStatus
    {
        private ExceptionDataType mExceptionData = new ExceptionDataType();

        public ResultStatus()
        {
        }

        /// <summary>
        /// Leaves ExceptionData at its empty default, whose Code is 0.
        /// </summary>
        public ResultStatus(string message, bool isSuccess)
        {
            Message = message;
            IsSuccess = isSuccess;
        }

        [DataMember]
        public bool IsSuccess { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public ExceptionDataType ExceptionData
        {
            get { return mExceptionData; }
            // Assigning null stores a new empty ExceptionDataType instead, whose Code reads 0 and
            // whose Description and Source are null.
            set { mExceptionData = value ?? new ExceptionDataType(); }
        }
    }

    /// <summary>
    /// Error details of a failed call.
    /// </summary>
    [DataContract]
    public class ExceptionDataType
    {
        public ExceptionDataType()
        {
        }

        public ExceptionDataType(string description, string source, int code)
        {
            Description = description;
            Source = source;
            Code = code;
        }

        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Source { get; set; }
    }
}
