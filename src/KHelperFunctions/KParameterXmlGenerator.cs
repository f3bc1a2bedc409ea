using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace KHelperFunctions
{
    /// <summary>
    /// Collects named values, in the order added, and writes them as child elements.
    /// </summary>
    public class KParameterXmlGenerator
    {
        private readonly List<KeyValuePair<string, string>> lstParameters = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// bEscapeValue true: the value is text and is escaped. False: the value is XML already.
        /// </summary>
        public void fnAddParameter(string strName, string strValue, bool bEscapeValue = true)
        {
            lstParameters.Add(new KeyValuePair<string, string>(strName, bEscapeValue ? fnNormaliseXML(strValue) : strValue));
        }

        /// <summary>
        /// The parameters inside an element named strRootName, or only the parameters when it is "".
        /// </summary>
        public string fnGetXml(string strRootName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in lstParameters)
            {
                sb.Append("<" + p.Key + ">" + p.Value + "</" + p.Key + ">");
            }
            return strRootName == "" ? sb.ToString() : "<" + strRootName + ">" + sb + "</" + strRootName + ">";
        }

        /// <summary>
        /// Makes a value safe as element text: escapes markup and drops characters XML cannot hold.
        /// </summary>
        public static string fnNormaliseXML(string strValue)
        {
            if (strValue == null) { return ""; }
            return SecurityElement.Escape(Regex.Replace(strValue, @"[^\u0009\u000A\u000D\u0020-\uD7FF\uE000-\uFFFD]", ""));
        }
    }
}
