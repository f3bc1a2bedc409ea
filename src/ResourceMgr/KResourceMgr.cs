using System.IO;
using System.Xml;

namespace ResourceMgr
{
    /// <summary>
    /// Localised strings from &lt;assembly&gt;.&lt;language&gt;.resx in a folder (resx data
    /// elements: name and value). A language without a file falls back to en_GB, and a name that
    /// is not there comes back as itself.
    /// </summary>
    public class KResourceMgr
    {
        private readonly XmlDocument doc = new XmlDocument();

        public KResourceMgr(string strAssemblyName, string strLanguage, string strResourcePath)
        {
            string strFile = Path.Combine(strResourcePath, strAssemblyName + "." + strLanguage + ".resx");
            if (!File.Exists(strFile))
            {
                strFile = Path.Combine(strResourcePath, strAssemblyName + ".en_GB.resx");
            }
            if (File.Exists(strFile))
            {
                doc.Load(strFile);
            }
        }

        public string fnGetResourceString(string strName)
        {
            foreach (XmlElement data in doc.GetElementsByTagName("data"))
            {
                if (data.GetAttribute("name") == strName)
                {
                    return data["value"].InnerText;
                }
            }
            return strName;
        }
    }
}
