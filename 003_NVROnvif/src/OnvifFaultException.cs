/*
 * Two message-only exception types, neither deriving from the other, so callers can catch each
 * case separately.
 */
namespace NVR.Onvif
{
    public class OnvifFaultException : Exception
    {
        public OnvifFaultException(string message) : base(message)
        {
        }
    }

    public class OnvifAuthenticationException : Exception
    {
        public OnvifAuthenticationException(string message) : base(message)
        {
        }
    }
}
