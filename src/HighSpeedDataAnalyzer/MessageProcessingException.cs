/*
 * Exception carrying a user-facing status text and a numeric error code; the reader loop catches
 * it and passes both to the status callback.
 */
using System;

namespace HighSpeedDataAnalyzer
{
    class MessageProcessingException : Exception
    {
        string status;
        int code;

        public MessageProcessingException(string status, int code)
        {
            this.status = status;
            this.code = code;
        }

        public string getStatus()
        {
            return status;
        }

        public int getCode()
        {
            return code;
        }
    }
}
