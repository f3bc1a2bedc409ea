/*
 * Sends one command to the running service as a SOAP 1.1 POST and unwraps the reply. Inside the
 * envelope, fnExecuteCommandResult holds the reply XML as escaped text, which is parsed a second
 * time into its own document. Text is an extension the tests use to read one node from such a
 * reply.
 */
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace LordaVel.Tests
{
    /// <summary>
    /// Calls the running service over SOAP 1.1, as a client would, and reads the reply.
    /// </summary>
    public static class Service
    {
        public static XmlDocument Call(string strObjectName, string strCommand, string strXMLParameters)
        {
            // Each argument is XML-escaped, so the parameter XML travels as the text of
            // strXMLParameters rather than as child elements.
            string strBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<fnExecuteCommand xmlns=\"https://quatefen.com/\"><strObjectName>" + SecurityElement.Escape(strObjectName) + "</strObjectName><strCommand>"
                + SecurityElement.Escape(strCommand) + "</strCommand><strXMLParameters>" + SecurityElement.Escape(strXMLParameters)
                + "</strXMLParameters></fnExecuteCommand></soap:Body></soap:Envelope>";
            // The endpoint comes from the "serviceurl" configuration entry.
            var request = (HttpWebRequest)WebRequest.Create(ConfigReader.ConfigReader.fnReadWebConfigData("serviceurl"));
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"https://quatefen.com/fnExecuteCommand\"");
            byte[] data = Encoding.UTF8.GetBytes(strBody);
            using (Stream stream = request.GetRequestStream()) { stream.Write(data, 0, data.Length); }
            var envelope = new XmlDocument();
            using (var response = request.GetResponse()) { envelope.Load(response.GetResponseStream()); }
            var reply = new XmlDocument();
            // Uses the first fnExecuteCommandResult element. InnerText unescapes its content, and
            // LoadXml throws if that content is not well-formed XML.
            reply.LoadXml(envelope.GetElementsByTagName("fnExecuteCommandResult")[0].InnerText);
            return reply;
        }

        public static string Text(this XmlDocument doc, string strXPath)
        {
            XmlNode node = doc.SelectSingleNode(strXPath);
            // Returns null when nothing matches, so assertions compare with null instead of
            // throwing.
            return node == null ? null : node.InnerText;
        }
    }
}
