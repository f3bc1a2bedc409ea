/*
 * Turns a reply envelope into three public fields: a flag that is false only when result reads
 * false, the message text, and the data element's inner XML. If any of the three elements is
 * missing, indexing returns null and the parse throws.
 */
using System;
using System.Xml;

namespace TalriTec.Common
{
    public class KCommEventArgs : EventArgs
    {
        public string m_strResultData;
        public bool m_bResult;
        public string m_strMessage;

        public void fnParseResult(string strResult)
        {
            m_bResult = false;
            try
            {
                XmlDocument myDoc = new XmlDocument();
                myDoc.LoadXml(strResult);
                string strResultText = myDoc.GetElementsByTagName("result")[0].InnerText;                
                // Only the exact lowercase text false counts as failure; "False", "0" or an empty
                // result all set m_bResult to true.
                if(strResultText == "false")
                {
                    m_bResult = false;
                }
                else
                {
                    m_bResult = true;
                }
                m_strMessage = myDoc.GetElementsByTagName("message")[0].InnerText;
                // InnerXml keeps the child markup of data, so callers receive nested elements
                // rather than plain text.
                m_strResultData = myDoc.GetElementsByTagName("data")[0].InnerXml;
            }
            catch (System.Exception )
            {
                throw;
            }
        }
    }

}
