<%@ WebHandler Language="C#" Class="SmsGatewayStandIn" %>
// Stand-in for the SMS provider that sends one-time codes: it sends nothing, but keeps each
// message it is given (form fields number and text) as a line "number<TAB>text" appended to
// <number>.txt in the folder of the appSetting smsfolder, where a test or a person reads the code.
using System;
using System.IO;
using System.Web;
using System.Web.Configuration;

public class SmsGatewayStandIn : IHttpHandler
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        string strNumber = context.Request.Form["number"] ?? "";
        string strText = context.Request.Form["text"] ?? "";
        string strFolder = WebConfigurationManager.AppSettings["smsfolder"];
        Directory.CreateDirectory(strFolder);
        string strName = string.Join("_", strNumber.Split(Path.GetInvalidFileNameChars()));
        File.AppendAllText(Path.Combine(strFolder, strName + ".txt"), strNumber + "\t" + strText + Environment.NewLine);
        context.Response.ContentType = "text/plain";
        context.Response.Write("OK");
    }
}
