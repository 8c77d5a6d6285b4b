/*
 * Exception whose Message is the string passed to its only constructor, kept in an overriding
 * get-only property.
 */
using System;

namespace Alrano.Comm.BluetoothLE.Abstractions
{
    public class BtException : Exception
    {
        #region Constructors

        /// <summary>
        /// The base Exception constructor gets no message, so the text is stored only in the
        /// overriding property below.
        /// </summary>
        public BtException (string message)
        {
            Message = message;
        }

        #endregion

        #region Properties

        public override string Message { get; }

        #endregion
    }
}
