/*
 * An exception that carries only a caller-supplied message and no other data.
 */
using System;

namespace JaldeMex.ValraRio.Services
{
    public class SendMessageFailedException : Exception
    {
        public SendMessageFailedException(string message) : base(message)
        {
        }
    }
}
