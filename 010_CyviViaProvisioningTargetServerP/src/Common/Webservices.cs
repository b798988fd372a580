using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace CyviVia.Provisioning.TargetServer.Common
{
    /// <summary>
    /// Calls a core web service method directly over HTTP (the handlers' alternative to the
    /// native ProxyhostLibWrapper post).
    /// </summary>
    public class Webservices
    {
        private const string Soap12Namespace = "http://www.w3.org/2003/05/soap-envelope";

        /// <summary>
        /// Posts the request element in a SOAP 1.2 envelope to the url and returns the content of
        /// the reply's soap Body as its own document. Network and parse errors are thrown.
        /// </summary>
        public XmlDocument MakeSoapRequest(XmlDocument request, string url, string method)
        {
            string sEnvelope =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"" + Soap12Namespace + "\">\r\n" +
                "  <soap12:Body>\r\n" + request.DocumentElement.OuterXml + "\r\n  </soap12:Body>\r\n" +
                "</soap12:Envelope>\r\n";
            byte[] body = Encoding.UTF8.GetBytes(sEnvelope);

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/soap+xml; charset=utf-8; action=\"http://tempuri.org/" + method + "\"";
            webRequest.ContentLength = body.Length;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            XmlDocument xReply = new XmlDocument();
            using (WebResponse webResponse = webRequest.GetResponse())
            using (Stream responseStream = webResponse.GetResponseStream())
            {
                xReply.Load(responseStream);
            }

            XmlNode bodyNode = xReply.GetElementsByTagName("Body", Soap12Namespace)[0];
            XmlDocument xResult = new XmlDocument();
            xResult.LoadXml(bodyNode.InnerXml);
            return xResult;
        }
    }
}
