/*
 * Keeps a table of mappings between quote header fields and CRM fields in step with an XML system
 * setting. The constructor defines MappingTable's columns and then turns each stored
 * QuoteWerksField element into a Mapping, which Add converts into a row. Callers then change the
 * table through Add and Delete, or by editing rows directly. Save rebuilds the whole document from
 * the rows and overwrites the setting, so changes last only once Save has run. Ids are never
 * written to the XML; each load numbers the rows again from 1 in document order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace SOLRINEX.VeldaTro
{
    /// <summary>
    /// Holds the field mappings between quote header fields and CRM fields as rows of MappingTable.
    /// They are loaded from the "VeldaTro"/"DataLinkMappings" system setting on construction and
    /// written back by Save.
    /// </summary>
    public class DataLink
    {
        private QuoteWerks.Application _QWApp;
        private CRMManager _CRMManager;
        /// <summary>
        /// One row per mapping. The columns exist only after InitialiseMappings has run, which the
        /// constructor always does before returning.
        /// </summary>
        public DataTable MappingTable = new DataTable();
       
        public DataLink(QuoteWerks.Application QWApp, CRMManager cRMManager)
        {
            this._QWApp = QWApp;
            this._CRMManager = cRMManager;
            // InitialiseMappings reads the stored setting through _QWApp, so the application must
            // be assigned first.
            this.InitialiseMappings();
        }

        private void InitialiseMappings()
        {
            // Id is the only int column, and CRMWritable and CustomField are the only bool
            // columns; every other column takes the string default, so a row holds DataType as
            // text.
            this.MappingTable.Columns.Add(new DataColumn("Id", typeof(int)));
            this.MappingTable.Columns.Add(new DataColumn("QuoteWerksField"));
            this.MappingTable.Columns.Add(new DataColumn("QuoteWerksLabel"));
            this.MappingTable.Columns.Add(new DataColumn("DataType"));
            this.MappingTable.Columns.Add(new DataColumn("Action"));
            this.MappingTable.Columns.Add(new DataColumn("CRMEntity"));
            this.MappingTable.Columns.Add(new DataColumn("CRMKey"));
            this.MappingTable.Columns.Add(new DataColumn("CRMFieldName"));
            this.MappingTable.Columns.Add(new DataColumn("CRMFieldType"));
            this.MappingTable.Columns.Add(new DataColumn("CRMWritable", typeof(bool)));
            this.MappingTable.Columns.Add(new DataColumn("CustomField", typeof(bool)));

            string xmlDoc = _QWApp.SystemSettingRead("VeldaTro", "DataLinkMappings");

            // An empty setting leaves the table with its columns but no rows.
            if (xmlDoc != "")
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlDoc);

                // Only QuoteWerksField elements directly under the DataLinkMappings root are read;
                // any other content in the document is ignored.
                XmlNodeList fieldNodes = doc.SelectNodes("/DataLinkMappings/QuoteWerksField");

                // Ids follow document order from 1, so the third element read gets Id 3.
                int Counter = 0;
                foreach (XmlNode n in fieldNodes)
                {
                    Mapping mapping = new Mapping();
                    Counter++;
                    mapping.Id = Counter;
                    // Name, Label and DataType must be present; for a missing one SelectSingleNode
                    // returns null, reading InnerText throws, and the rest of the load stops.
                    mapping.QuoteWerksField = n.SelectSingleNode("Name").InnerText;
                    mapping.QuoteWerksLabel = n.SelectSingleNode("Label").InnerText;
                    // Enum.Parse turns the stored text back into a qwType and throws if the text
                    // matches no member.
                    mapping.DataType = (qwType)Enum.Parse(typeof(qwType), n.SelectSingleNode("DataType").InnerText);
                    // Each of these three values takes its CRM* element and falls back to the
                    // matching Pipedrive* element, which must then exist or InnerText throws.
                    mapping.CRMEntity = n.SelectSingleNode("CRMEntity") == null ? n.SelectSingleNode("PipedriveEntity").InnerText : n.SelectSingleNode("CRMEntity").InnerText;
                    mapping.CRMKey = n.SelectSingleNode("CRMKey") == null ? n.SelectSingleNode("PipedriveField").InnerText : n.SelectSingleNode("CRMKey").InnerText;
                    mapping.CRMFieldName = n.SelectSingleNode("CRMFieldName") == null ? n.SelectSingleNode("PipedriveLabel").InnerText : n.SelectSingleNode("CRMFieldName").InnerText;
                    // A missing field type is tolerated: CRMFieldType is used first, then
                    // PipedriveFieldType, then the literal "Not Set".
                    mapping.CRMFieldType = n.SelectSingleNode("CRMFieldType") == null ? n.SelectSingleNode("PipedriveFieldType") == null ? "Not Set" : n.SelectSingleNode("PipedriveFieldType").InnerText : n.SelectSingleNode("CRMFieldType").InnerText;
                    // An absent CRMWritable counts as writable. When the element is present,
                    // bool.Parse reads the "True" or "False" text that Save writes and throws on
                    // any other text.
                    mapping.CRMWritable = n.SelectSingleNode("CRMWritable") == null ? true : bool.Parse(n.SelectSingleNode("CRMWritable").InnerText);
                    // An Action element is used exactly as written. Without one, a Direction of
                    // "ToPipedrive" becomes "SaveDocument" and any other Direction becomes
                    // "RetrieveSoldTo". With neither element the mapping defaults to
                    // "RetrieveSoldTo".
                    if (n.SelectSingleNode("Action") == null && n.SelectSingleNode("Direction") == null)
                    {
                        mapping.Action = "RetrieveSoldTo";
                    }
                    else
                    {
                        mapping.Action = n.SelectSingleNode("Action") == null ? (n.SelectSingleNode("Direction").InnerText == "ToPipedrive" ? "SaveDocument" : "RetrieveSoldTo") : n.SelectSingleNode("Action").InnerText;
                    }
                    mapping.CustomField = n.SelectSingleNode("CustomField") == null ? true : bool.Parse(n.SelectSingleNode("CustomField").InnerText);
                    this.Add(mapping);
                }
            }
        }

        /// <summary>
        /// Copies every member into a new row and keeps the Id the Mapping already carries; it does
        /// not check whether that Id is already in use.
        /// </summary>
        public void Add(Mapping Mapping)
        {
            DataRow row = this.MappingTable.NewRow();
            row["Id"] = Mapping.Id;
            row["QuoteWerksField"] = Mapping.QuoteWerksField;
            row["QuoteWerksLabel"] = Mapping.QuoteWerksLabel;
            row["DataType"] = Mapping.DataType;
            row["CRMEntity"] = Mapping.CRMEntity;
            row["CRMKey"] = Mapping.CRMKey;
            row["CRMFieldName"] = Mapping.CRMFieldName;
            row["CRMFieldType"] = Mapping.CRMFieldType;
            row["CRMWritable"] = Mapping.CRMWritable;
            row["CustomField"] = Mapping.CustomField;
            row["Action"] = Mapping.Action;
            this.MappingTable.Rows.Add(row);
        }

        public void Delete(Mapping Mapping)
        {
            this.Delete(Mapping.Id);
        }

        /// <summary>
        /// Removes only the first row whose Id matches, and does nothing for an unknown Id. Only
        /// the in-memory table changes until Save is called.
        /// </summary>
        public void Delete(int Id)
        {
            DataRow delRow = this.MappingTable.Select("Id = '" + Id.ToString() + "'").FirstOrDefault();
            if (delRow != null)
            {
                this.MappingTable.Rows.Remove(delRow);
            }
        }

        /// <summary>
        /// Builds a new document from the current rows, so deleted rows drop out of the setting and
        /// an empty table stores a bare DataLinkMappings root. Every element is written under the
        /// CRM* or Action name that InitialiseMappings checks first, so a reload needs none of the
        /// fallbacks.
        /// </summary>
        public void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode rootNode = doc.CreateElement("DataLinkMappings");
            doc.AppendChild(rootNode);
            foreach (DataRow row in this.MappingTable.Rows)
            {
                XmlNode mappingRow = doc.CreateElement("QuoteWerksField");
                rootNode.AppendChild(mappingRow);

                XmlNode nameNode = doc.CreateElement("Name");
                mappingRow.AppendChild(nameNode);
                nameNode.AppendChild(doc.CreateTextNode(row["QuoteWerksField"].ToString()));

                XmlNode labelNode = doc.CreateElement("Label");
                mappingRow.AppendChild(labelNode);
                labelNode.AppendChild(doc.CreateTextNode(row["QuoteWerksLabel"].ToString()));

                XmlNode dataTypeNode = doc.CreateElement("DataType");
                mappingRow.AppendChild(dataTypeNode);
                dataTypeNode.AppendChild(doc.CreateTextNode(row["DataType"].ToString()));

                XmlNode actionNode = doc.CreateElement("Action");
                mappingRow.AppendChild(actionNode);
                actionNode.AppendChild(doc.CreateTextNode(row["Action"].ToString()));

                // Element order is fixed by the AppendChild calls on mappingRow, so CRMEntity
                // comes before CRMKey in the output even though its text is filled in later.
                XmlNode entityNode = doc.CreateElement("CRMEntity");
                mappingRow.AppendChild(entityNode);

                XmlNode fieldNode = doc.CreateElement("CRMKey");
                mappingRow.AppendChild(fieldNode);
                fieldNode.AppendChild(doc.CreateTextNode(row["CRMKey"].ToString()));
                entityNode.AppendChild(doc.CreateTextNode(row["CRMEntity"].ToString()));

                XmlNode nameFieldNode = doc.CreateElement("CRMFieldName");
                mappingRow.AppendChild(nameFieldNode);
                nameFieldNode.AppendChild(doc.CreateTextNode(row["CRMFieldName"].ToString()));

                XmlNode typeNode = doc.CreateElement("CRMFieldType");
                mappingRow.AppendChild(typeNode);
                typeNode.AppendChild(doc.CreateTextNode(row["CRMFieldType"].ToString()));

                XmlNode writableNode = doc.CreateElement("CRMWritable");
                mappingRow.AppendChild(writableNode);
                writableNode.AppendChild(doc.CreateTextNode(row["CRMWritable"].ToString()));

                XmlNode customFieldNode = doc.CreateElement("CustomField");
                mappingRow.AppendChild(customFieldNode);
                customFieldNode.AppendChild(doc.CreateTextNode(row["CustomField"].ToString()));
            }
            // Serialises the document as indented XML into a string, which replaces the stored
            // setting in a single write.
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.Formatting = Formatting.Indented;
            doc.WriteTo(xw);
            _QWApp.SystemSettingWrite("VeldaTro", "DataLinkMappings", sw.ToString());
        }
    }
}
