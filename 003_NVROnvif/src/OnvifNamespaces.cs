using System.Xml.Linq;

namespace NVR.Onvif;

/// <summary>
/// XNamespace constants for the cameras' ONVIF SOAP 1.2 services.
/// </summary>
internal static class OnvifNamespaces
{
    /// <summary>
    /// SOAP 1.2 envelope namespace; it matches the application/soap+xml content type used when
    /// posting.
    /// </summary>
    public static readonly XNamespace Soap  = "http://www.w3.org/2003/05/soap-envelope";
    public static readonly XNamespace Tds   = "http://www.onvif.org/ver10/device/wsdl";
    public static readonly XNamespace Trt   = "http://www.onvif.org/ver10/media/wsdl";
    public static readonly XNamespace Tev   = "http://www.onvif.org/ver10/events/wsdl";
    public static readonly XNamespace Tt    = "http://www.onvif.org/ver10/schema";
    public static readonly XNamespace Wsse  = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    public static readonly XNamespace Wsu   = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    /// <summary>
    /// The WS-Discovery namespace of probe and probe-match messages.
    /// </summary>
    public static readonly XNamespace Wsdd  = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
    /// <summary>
    /// The 2004/08 addressing namespace that WS-Discovery messages use.
    /// </summary>
    public static readonly XNamespace Wsa   = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    /// <summary>
    /// The 2005/08 addressing namespace of the events service's subscription references.
    /// </summary>
    public static readonly XNamespace Wsa5  = "http://www.w3.org/2005/08/addressing";
    public static readonly XNamespace Wsnt  = "http://docs.oasis-open.org/wsn/b-2";
}
