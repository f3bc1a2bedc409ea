/*
 * Takes every call through one web method and picks the handler by the object name, compared
 * without regard to case. KAuth, KDomain and KPayments get the command and parameters as they are.
 * For KSupportFunctions only two commands are routed here, by name. Anything else falls through to
 * the same failure reply.
 */
using System.Web.Services;
using JALNOFENAuth;
using KHelperFunctions;

namespace LordaVel
{
    /// <summary>
    /// The service's start: hands each command to the class that the object name picks.
    /// </summary>
    [WebService(Namespace = "https://quatefen.com/")]
    public class JALNOFENService : WebService
    {
        [WebMethod]
        public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters)
        {
            // A null object name becomes "", so it reaches the failure reply instead of throwing.
            switch ((strObjectName ?? "").ToUpperInvariant())
            {
                case "KAUTH":
                    return new KAuth().fnExecuteCommand(strCommand, strXMLParameters);
                case "KDOMAIN":
                    return new KDomain().fnExecuteCommand(strCommand, strXMLParameters);
                case "KPAYMENTS":
                    return new KPayments().fnExecuteCommand(strCommand, strXMLParameters);
                case "KSUPPORTFUNCTIONS":
                    switch ((strCommand ?? "").ToUpperInvariant())
                    {
                        case "REGISTER_ME":
                            // Only register_me also gets the caller's address, taken from the
                            // current request.
                            return KSupportFunctions.register_me(strXMLParameters, Context.Request.UserHostAddress);
                        case "GET_QUESTIONS_LIST":
                            return KSupportFunctions.get_questions_list(strXMLParameters);
                    }
                    // An unknown KSupportFunctions command leaves the switch and gets the same
                    // "Command not recognised." reply as an unknown object name.
                    break;
            }
            return KHelper.fnGenerateReturnXML("jalnofen", "false", "Command not recognised.", "");
        }
    }
}
