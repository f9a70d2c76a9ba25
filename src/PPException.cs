/*
 * Exception carrying either a message formatted from arguments or a plain message with an inner
 * exception.
 */
using System;
using System.Windows.Forms;

namespace WeltaNor {
    public class PPException : Exception {
        /// <summary>
        /// A bad placeholder in message_fmt makes String.Format throw FormatException here.
        /// </summary>
        internal PPException(string message_fmt, params object[] args) : base(String.Format(message_fmt, args)) { }
        internal PPException(string message, Exception innerException) : base(message, innerException) { }
    }
}
