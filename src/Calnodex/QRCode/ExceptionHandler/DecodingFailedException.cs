/*
 * Exception whose Message returns exactly the text passed to its constructor, overriding the
 * message that ArgumentException itself would produce.
 */
using System;

namespace Calnodex.QRCode.ExceptionHandler
{
    [Serializable]
    public class DecodingFailedException : ArgumentException
    {
        internal string message;

        public override string Message
        {
            get
            {
                return message;
            }
        }

        public DecodingFailedException(string message)
        {
            this.message = message;
        }
    }
}
