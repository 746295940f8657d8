/*
 * Keeps the address groups in an in-memory DataTable, one row per group, with a key column and a
 * name column for each address part. The constructor loads the list from the "AddressGroups"
 * system setting and falls back to the CRM manager's default XML when nothing is saved. Add,
 * Update and Delete change only the table. Save serialises every row back into the same XML shape
 * and overwrites the setting, so edits persist only after Save. Ids are positions assigned at load
 * time and are not written to the XML.
 */
using System.Linq;
using System.Xml;

namespace SOLRINEX.VeldaTro
{
    public class AddressGroups
    {
        // The global scope variables

        private QuoteWerks.Application _QWApp;
        /// <summary>
        /// Supplies AddressGroupDefault, the XML read when the system setting is empty; it is used
        /// only during construction.
        /// </summary>
        private CRMManager _CRMManager;

        // AddressGroups table

        public System.Data.DataTable AddressGroupTable = new System.Data.DataTable();

        // The constructor

        public AddressGroups(
            QuoteWerks.Application QWApp, 
            CRMManager cRMManager
            )
        {
            _QWApp = QWApp;
            _CRMManager = cRMManager;

            // Runs after both fields are set because loading reads the setting through _QWApp and
            // the fallback through _CRMManager; the table has its columns and loaded rows before
            // the constructor returns.
            InitialiseAddressGroups();
        }

        // Loads AddressGroups from system settings or defaults
        void InitialiseAddressGroups()
        {
            // Column definitions for the table
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Id", typeof(int)));
            // Apart from Id, which is int, every column keeps DataColumn's default string type; a
            // part the group lacks stays DBNull in both of its columns.
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("AddressGroupName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Entity"));
            // Add, Update and Save address each part by these exact Key and Name column names, so
            // renaming one here means renaming it in all three.
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Address1FieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Address1FieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Address2FieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Address2FieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Address3FieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("Address3FieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("CityFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("CityFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("CountryFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("CountryFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("PostalCodeFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("PostalCodeFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("StateFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("StateFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("PhoneFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("PhoneFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("PhoneExtFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("PhoneExtFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("MobileFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("MobileFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("FaxFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("FaxFieldName"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("FaxExtFieldKey"));
            AddressGroupTable.Columns.Add(new System.Data.DataColumn("FaxExtFieldName"));

            // Load the Address Groups from system settings
            string savedXml = _QWApp.SystemSettingRead("VeldaTro", "AddressGroups");
            // When both the saved value and the default are empty, the table keeps its columns but
            // gets no rows. LoadXml throws on text that is not well-formed XML, and that exception
            // leaves the constructor.
            if (savedXml != "" || _CRMManager.AddressGroupDefault != "")
            {
                XmlDocument doc = new System.Xml.XmlDocument();
                // The default is parsed only when nothing is saved, so once Save has stored text
                // the default is no longer consulted.
                if (savedXml == "")
                {
                    doc.LoadXml(_CRMManager.AddressGroupDefault);
                }
                else
                {
                    doc.LoadXml(savedXml);
                }

                // Matches only AddressGroup elements directly under an AddressGroups root, the
                // same shape Save writes.
                XmlNodeList addressGroupNodes = doc.SelectNodes("/AddressGroups/AddressGroup");
                int count = 0;
                foreach (XmlNode node in addressGroupNodes)
                {
                    // A fresh AddressGroup per element, so parts missing from this element stay
                    // null instead of carrying over from the previous group.
                    AddressGroup addressGroup = new AddressGroup();

                    // Ids are 1-based positions in document order and are renumbered on every
                    // load: groups saved as 1, 2 and 3, with 2 deleted, come back as 1 and 2.
                    count += 1;
                    addressGroup.Id = count;

                    // Name and Entity must be present on every group, because their lookup result
                    // is used without a null check.
                    addressGroup.AddressGroupName =
                        node.SelectSingleNode("Name").InnerText;
                    // Entity is kept as loaded or as passed to Add; Update never changes it.
                    addressGroup.Entity =
                        node.SelectSingleNode("Entity").InnerText;

                    // A part is optional, but when present it must carry a Field attribute. The
                    // attribute becomes AddressField.Name and the element text becomes Key, so
                    // <Address1 Field="A">b</Address1> gives Name "A" and Key "b".
                    if (node.SelectSingleNode("Address1") != null)
                    {
                        addressGroup.Address1 =
                            new AddressField(
                                node.SelectSingleNode("Address1").Attributes["Field"].Value,
                                node.SelectSingleNode("Address1").InnerText);
                    }
                    if (node.SelectSingleNode("Address2") != null)
                    {
                        addressGroup.Address2 =
                            new AddressField(
                                node.SelectSingleNode("Address2").Attributes["Field"].Value,
                                node.SelectSingleNode("Address2").InnerText);
                    }
                    if (node.SelectSingleNode("Address3") != null)
                    {
                        addressGroup.Address3 =
                            new AddressField(
                                node.SelectSingleNode("Address3").Attributes["Field"].Value,
                                node.SelectSingleNode("Address3").InnerText);
                    }
                    // City through Country, and the phone parts after them, use element names
                    // equal to the AddressGroup properties they fill, and Save writes those same
                    // names back.
                    if (node.SelectSingleNode("City") != null)
                    {
                        addressGroup.City =
                            new AddressField(
                                node.SelectSingleNode("City").Attributes["Field"].Value,
                                node.SelectSingleNode("City").InnerText);
                    }
                    if (node.SelectSingleNode("State") != null)
                    {
                        addressGroup.State =
                            new AddressField(
                                node.SelectSingleNode("State").Attributes["Field"].Value,
                                node.SelectSingleNode("State").InnerText);
                    }
                    if (node.SelectSingleNode("PostalCode") != null)
                    {
                        addressGroup.PostalCode =
                            new AddressField(
                                node.SelectSingleNode("PostalCode").Attributes["Field"].Value,
                                node.SelectSingleNode("PostalCode").InnerText);
                    }
                    if (node.SelectSingleNode("Country") != null)
                    {
                        addressGroup.Country =
                            new AddressField(
                                node.SelectSingleNode("Country").Attributes["Field"].Value,
                                node.SelectSingleNode("Country").InnerText);
                    }
                    if (node.SelectSingleNode("Phone") != null)
                    {
                        addressGroup.Phone =
                            new AddressField(
                                node.SelectSingleNode("Phone").Attributes["Field"].Value,
                                node.SelectSingleNode("Phone").InnerText);
                    }
                    if (node.SelectSingleNode("PhoneExt") != null)
                    {
                        addressGroup.PhoneExt =
                            new AddressField(
                                node.SelectSingleNode("PhoneExt").Attributes["Field"].Value,
                                node.SelectSingleNode("PhoneExt").InnerText);
                    }
                    if (node.SelectSingleNode("Mobile") != null)
                    {
                        addressGroup.Mobile =
                            new AddressField(
                                node.SelectSingleNode("Mobile").Attributes["Field"].Value,
                                node.SelectSingleNode("Mobile").InnerText);
                    }
                    if (node.SelectSingleNode("Fax") != null)
                    {
                        addressGroup.Fax =
                            new AddressField(
                                node.SelectSingleNode("Fax").Attributes["Field"].Value,
                                node.SelectSingleNode("Fax").InnerText);
                    }
                    if (node.SelectSingleNode("FaxExt") != null)
                    {
                        addressGroup.FaxExt =
                            new AddressField(
                                node.SelectSingleNode("FaxExt").Attributes["Field"].Value,
                                node.SelectSingleNode("FaxExt").InnerText);
                    }

                    // Add copies the Id set above, so loaded rows carry ids 1 to N with no gaps.
                    Add(addressGroup);
                }
            }
        }

        /// <summary>
        /// Appends one row without checking the Id, so the caller must supply one not already in
        /// the table; Update and Delete act on the first row whose Id matches. Null parts leave
        /// their two columns DBNull, which Save later skips.
        /// </summary>
        public void Add(AddressGroup addressGroup)
        {
            // NewRow creates a row with the table's schema that is not yet in the table; it joins
            // the table at Rows.Add.
            System.Data.DataRow Row = AddressGroupTable.NewRow();
            Row["Id"] = addressGroup.Id;
            Row["AddressGroupName"] = addressGroup.AddressGroupName;
            Row["Entity"] = addressGroup.Entity;
            if (addressGroup.Address1 != null)
            {
                Row["Address1FieldName"] = addressGroup.Address1.Name;
                Row["Address1FieldKey"] = addressGroup.Address1.Key;
            }
            if (addressGroup.Address2 != null)
            {
                Row["Address2FieldName"] = addressGroup.Address2.Name;
                Row["Address2FieldKey"] = addressGroup.Address2.Key;
            }
            if (addressGroup.Address3 != null)
            {
                Row["Address3FieldName"] = addressGroup.Address3.Name;
                Row["Address3FieldKey"] = addressGroup.Address3.Key;
            }
            if (addressGroup.City != null)
            {
                Row["CityFieldName"] = addressGroup.City.Name;
                Row["CityFieldKey"] = addressGroup.City.Key;
            }
            if (addressGroup.State != null)
            {
                Row["StateFieldName"] = addressGroup.State.Name;
                Row["StateFieldKey"] = addressGroup.State.Key;
            }
            if (addressGroup.PostalCode != null)
            {
                Row["PostalCodeFieldName"] = addressGroup.PostalCode.Name;
                Row["PostalCodeFieldKey"] = addressGroup.PostalCode.Key;
            }
            if (addressGroup.Country != null)
            {
                Row["CountryFieldName"] = addressGroup.Country.Name;
                Row["CountryFieldKey"] = addressGroup.Country.Key;
            }
            if (addressGroup.Phone != null)
            {
                Row["PhoneFieldName"] = addressGroup.Phone.Name;
                Row["PhoneFieldKey"] = addressGroup.Phone.Key;
            }
            if (addressGroup.PhoneExt != null)
            {
                Row["PhoneExtFieldName"] = addressGroup.PhoneExt.Name;
                Row["PhoneExtFieldKey"] = addressGroup.PhoneExt.Key;
            }
            if (addressGroup.Mobile != null)
            {
                Row["MobileFieldName"] = addressGroup.Mobile.Name;
                Row["MobileFieldKey"] = addressGroup.Mobile.Key;
            }
            if (addressGroup.Fax != null)
            {
                Row["FaxFieldName"] = addressGroup.Fax.Name;
                Row["FaxFieldKey"] = addressGroup.Fax.Key;
            }
            if (addressGroup.FaxExt != null)
            {
                Row["FaxExtFieldName"] = addressGroup.FaxExt.Name;
                Row["FaxExtFieldKey"] = addressGroup.FaxExt.Key;
            }
            // Rows keep insertion order, which is the order Save writes them and so the id order
            // on the next load.
            AddressGroupTable.Rows.Add(Row);
        }

        /// <summary>
        /// Overwrites the name and any non-null parts of the row with the same Id, and leaves Id
        /// and Entity as they are. A null part keeps the row's existing values, so Update cannot
        /// clear a part.
        /// </summary>
        public void Update(AddressGroup addressGroup)
        {
            // For Id 3 the filter text is Id = '3', and FirstOrDefault takes the first match. The
            // row is written to directly below, so the Id must already be in the table.
            System.Data.DataRow Row = AddressGroupTable.Select("Id = '" + addressGroup.Id + "'").FirstOrDefault();
            // The name is always overwritten, unlike the parts below, which change only when
            // non-null.
            Row["AddressGroupName"] = addressGroup.AddressGroupName;
            if (addressGroup.Address1 != null)
            {
                Row["Address1FieldName"] = addressGroup.Address1.Name;
                Row["Address1FieldKey"] = addressGroup.Address1.Key;
            }
            if (addressGroup.Address2 != null)
            {
                Row["Address2FieldName"] = addressGroup.Address2.Name;
                Row["Address2FieldKey"] = addressGroup.Address2.Key;
            }
            if (addressGroup.Address3 != null)
            {
                Row["Address3FieldName"] = addressGroup.Address3.Name;
                Row["Address3FieldKey"] = addressGroup.Address3.Key;
            }
            if (addressGroup.City != null)
            {
                Row["CityFieldName"] = addressGroup.City.Name;
                Row["CityFieldKey"] = addressGroup.City.Key;
            }
            if (addressGroup.State != null)
            {
                Row["StateFieldName"] = addressGroup.State.Name;
                Row["StateFieldKey"] = addressGroup.State.Key;
            }
            if (addressGroup.PostalCode != null)
            {
                Row["PostalCodeFieldName"] = addressGroup.PostalCode.Name;
                Row["PostalCodeFieldKey"] = addressGroup.PostalCode.Key;
            }
            if (addressGroup.Country != null)
            {
                Row["CountryFieldName"] = addressGroup.Country.Name;
                Row["CountryFieldKey"] = addressGroup.Country.Key;
            }
            if (addressGroup.Phone != null)
            {
                Row["PhoneFieldName"] = addressGroup.Phone.Name;
                Row["PhoneFieldKey"] = addressGroup.Phone.Key;
            }
            if (addressGroup.PhoneExt != null)
            {
                Row["PhoneExtFieldName"] = addressGroup.PhoneExt.Name;
                Row["PhoneExtFieldKey"] = addressGroup.PhoneExt.Key;
            }
            if (addressGroup.Mobile != null)
            {
                Row["MobileFieldName"] = addressGroup.Mobile.Name;
                Row["MobileFieldKey"] = addressGroup.Mobile.Key;
            }
            if (addressGroup.Fax != null)
            {
                Row["FaxFieldName"] = addressGroup.Fax.Name;
                Row["FaxFieldKey"] = addressGroup.Fax.Key;
            }
            if (addressGroup.FaxExt != null)
            {
                Row["FaxExtFieldName"] = addressGroup.FaxExt.Name;
                Row["FaxExtFieldKey"] = addressGroup.FaxExt.Key;
            }
        }

        /// <summary>
        /// Removes the first row with the given Id; an unknown Id changes nothing. Deleting 2 from
        /// 1, 2 and 3 leaves ids 1 and 3 until a Save and reload renumber them.
        /// </summary>
        public void Delete(int Id)
        {
            System.Data.DataRow Row = AddressGroupTable.Select("Id = '" + Id + "'").FirstOrDefault();
            if (Row != null)
                AddressGroupTable.Rows.Remove(Row);
        }

        /// <summary>
        /// Rebuilds the whole setting from the table, so after Save the stored XML lists exactly
        /// the current rows in table order.
        /// </summary>
        public void Save()
        {
            // Save the dt to system settings as xml

            // Create an XmlDocument.
            XmlDocument doc = new System.Xml.XmlDocument();

            // Add the root node.
            XmlNode root_node = doc.CreateElement("AddressGroups");
            // The root must stay AddressGroups with AddressGroup children, since
            // InitialiseAddressGroups selects /AddressGroups/AddressGroup on the next load.
            doc.AppendChild(root_node);

            // Walk the address groups
            foreach (System.Data.DataRow Row in AddressGroupTable.Rows)
            {
                // Add the group node
                XmlNode agItemNode = doc.CreateElement("AddressGroup");
                // One AddressGroup element per row; no Id is written.
                root_node.AppendChild(agItemNode);

                XmlNode agItemName = doc.CreateElement("Name");
                agItemNode.AppendChild(agItemName);
                // A DBNull name becomes an empty element through ToString rather than being
                // skipped; Entity below works the same way.
                agItemName.AppendChild(doc.CreateTextNode(Row["AddressGroupName"].ToString()));

                XmlNode agItemEntity = doc.CreateElement("Entity");
                agItemNode.AppendChild(agItemEntity);
                agItemEntity.AppendChild(doc.CreateTextNode(Row["Entity"].ToString()));

                // A part is written only when its name column is non-empty. DBNull.ToString()
                // returns an empty string, so parts never set are skipped, and a part with a key
                // but an empty name is dropped too.
                if (Row["Address1FieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Address1");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["Address1FieldKey"].ToString()));
                    // Mirrors the load: Key becomes the element text and Name the Field attribute,
                    // so Name "A" with Key "b" writes <Address1 Field="A">b</Address1>.
                    agItemValue.SetAttribute("Field", Row["Address1FieldName"].ToString());
                }
                if (Row["Address2FieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Address2");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["Address2FieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["Address2FieldName"].ToString());
                }
                if (Row["Address3FieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Address3");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["Address3FieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["Address3FieldName"].ToString());
                }
                // Elements are written in an order that differs from the column order, which has
                // no effect because loading looks each element up by name.
                if (Row["CityFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("City");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["CityFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["CityFieldName"].ToString());
                }
                if (Row["StateFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("State");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["StateFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["StateFieldName"].ToString());
                }
                if (Row["PostalCodeFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("PostalCode");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["PostalCodeFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["PostalCodeFieldName"].ToString());
                }
                if (Row["CountryFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Country");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["CountryFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["CountryFieldName"].ToString());
                }
                if (Row["PhoneFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Phone");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["PhoneFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["PhoneFieldName"].ToString());
                }
                if (Row["PhoneExtFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("PhoneExt");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["PhoneExtFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["PhoneExtFieldName"].ToString());
                }
                if (Row["MobileFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Mobile");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["MobileFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["MobileFieldName"].ToString());
                }
                if (Row["FaxFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("Fax");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["FaxFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["FaxFieldName"].ToString());
                }
                if (Row["FaxExtFieldName"].ToString() != "")
                {
                    XmlElement agItemValue = doc.CreateElement("FaxExt");
                    agItemNode.AppendChild(agItemValue);
                    agItemValue.AppendChild(doc.CreateTextNode(Row["FaxExtFieldKey"].ToString()));
                    agItemValue.SetAttribute("Field", Row["FaxExtFieldName"].ToString());
                }                
            }

            // Put the xml into a variable
            System.IO.StringWriter stringWriter = new System.IO.StringWriter();
            // Indented formatting changes only the layout of the stored text, since each element
            // holds either text or child elements.
            System.Xml.XmlTextWriter xWriter =
                new System.Xml.XmlTextWriter(stringWriter)
                { Formatting = System.Xml.Formatting.Indented };
            // WriteTo sends the whole document, root included, to the string writer, whose text
            // becomes the new setting value.
            doc.WriteTo(xWriter);

            // Save to system settings
            _QWApp.SystemSettingWrite("VeldaTro", "AddressGroups", stringWriter.ToString());
        }
    }
}
