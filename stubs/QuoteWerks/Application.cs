// Stand-in for the QuoteWerks host's COM type library (namespace QuoteWerks): only the members this
// add-in calls. It keeps system settings and document header values in memory, so that what one
// object saves the next one loads, and header values written into the quote can be read back.
using System.Collections.Generic;

namespace QuoteWerks
{
    public class Application
    {
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();

        public Application()
        {
            DocFunctions = new DocFunctions();
        }

        public DocFunctions DocFunctions { get; }

        public string SystemSettingRead(string section, string key)
        {
            string value;
            return _settings.TryGetValue(section + "\n" + key, out value) ? value : "";
        }

        public void SystemSettingWrite(string section, string key, string value)
        {
            _settings[section + "\n" + key] = value;
        }
    }

    public class DocFunctions
    {
        private readonly Dictionary<string, object> _header = new Dictionary<string, object>();

        /// <summary>Returns 0 when the value is stored.</summary>
        public short SetDocumentHeaderValue(string fieldName, object value, bool fireEvents)
        {
            _header[fieldName] = value;
            return 0;
        }

        public object GetDocumentHeaderValue(string fieldName)
        {
            object value;
            return _header.TryGetValue(fieldName, out value) ? value : "";
        }

        public void RefreshDisplay()
        {
        }
    }
}
