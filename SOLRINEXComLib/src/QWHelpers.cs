using System.Xml;

namespace SOLRINEXComLib
{
    /// <summary>
    /// Reads and writes the one-level settings XML kept in QuoteWerks system settings.
    /// </summary>
    public static class QWHelpers
    {
        public static string GetSettingsValue(XmlDocument doc, string rootName, string key)
        {
            XmlNode node = doc.SelectSingleNode(rootName + "/" + key);
            return node == null ? "" : node.InnerText;
        }

        public static void SetSettingsValue(XmlDocument doc, XmlNode rootNode, string key, string value)
        {
            XmlNode node = doc.CreateElement(key);
            node.InnerText = value;
            rootNode.AppendChild(node);
        }
    }
}
