/*
 * Writes a selected contact and address into the open document's header fields and reports a
 * status code for each field. Callers set ContactSearchResult and QWAddress and then call Update
 * with a ContactType, whose enum name becomes the prefix of every header field name. Company,
 * contact name, email, fallback phone and record ids come from ContactSearchResult; address lines
 * and the other numbers come from QWAddress. UpdateDataLinkField writes one mapped value through
 * the setter overload that matches its type. AddressUpdateResults and FieldUpdateResult carry the
 * codes back to the caller.
 */
using System.Collections.Generic;

namespace SOLRINEX.VeldaTro
{
    public class QuoteWerksAddress
    {
        private QuoteWerks.Application _QWApp;

        private ContactType _ContactType;
        private string _ContactTypePrefix;
        public string CMOppRecID;

        public QuoteWerksAddress(QuoteWerks.Application QWApp)
        {
            this._QWApp = QWApp;
        }

        public ContactSearchResult ContactSearchResult { get; set; }
        public QWAddress QWAddress { get; set; }

        /// <summary>
        /// The record ids are the text form of ContactSearchResult's ids, so reading either
        /// property throws while ContactSearchResult is null.
        /// </summary>
        public string CMContactRecID
        {
            get
            {
                return this.ContactSearchResult.ContactId.ToString();
            }
        }

        public string CMCompanyRecID
        {
            get
            {
                return this.ContactSearchResult.CompanyId.ToString();
            }
        }

        /// <summary>
        /// Requires ContactSearchResult and QWAddress to be set. Every setter runs even after an
        /// earlier one fails, so fields written before a failure stay written.
        /// </summary>
        public AddressUpdateResults Update(ContactType contactType)
        {
            this._ContactType = contactType;
            // The prefix is the member's name, so a member named X writes XCompany, XCity and so
            // on. For a value that is not a defined member, GetName returns null and the bare
            // suffixes are used.
            this._ContactTypePrefix = System.Enum.GetName(typeof(ContactType), contactType);
            AddressUpdateResults retMessage = new AddressUpdateResults();
            retMessage.results = new List<FieldUpdateResult>();

            retMessage.results.Add(new FieldUpdateResult("Company", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Company", this.ContactSearchResult.CompanyName, false)));
            retMessage.results.Add(new FieldUpdateResult("Contact", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Contact", this.ContactSearchResult.ContactName, false)));
            retMessage.results.Add(new FieldUpdateResult("Address1", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Address1", this.QWAddress.Address1, false)));
            retMessage.results.Add(new FieldUpdateResult("Address2", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Address2", this.QWAddress.Address2, false)));
            retMessage.results.Add(new FieldUpdateResult("Address3", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Address3", this.QWAddress.Address3, false)));
            retMessage.results.Add(new FieldUpdateResult("City", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "City", this.QWAddress.City, false)));
            retMessage.results.Add(new FieldUpdateResult("State", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "State", this.QWAddress.State, false)));
            retMessage.results.Add(new FieldUpdateResult("Country", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Country", this.QWAddress.Country, false)));
            retMessage.results.Add(new FieldUpdateResult("PostalCode", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "PostalCode", this.QWAddress.PostalCode, false)));
            retMessage.results.Add(new FieldUpdateResult("Email", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Email", this.ContactSearchResult.PrimaryEmail, false)));
            retMessage.results.Add(new FieldUpdateResult("CMCompanyRecID", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "CMCompanyRecID", this.CMCompanyRecID, false)));
            retMessage.results.Add(new FieldUpdateResult("CMContactRecID", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "CMContactRecID", this.CMContactRecID, false)));
            // The address's own phone wins; only a null or empty phone falls back to the contact's
            // primary phone.
            if (this.QWAddress.Phone == null || this.QWAddress.Phone == "")
            {
                retMessage.results.Add(new FieldUpdateResult("Phone", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Phone", this.ContactSearchResult.PrimaryPhone, false)));
            }
            else
            {
                retMessage.results.Add(new FieldUpdateResult("Phone", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Phone", this.QWAddress.Phone, false)));
            }
            retMessage.results.Add(new FieldUpdateResult("PhoneExt", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "PhoneExt", this.QWAddress.PhoneExt, false)));
            retMessage.results.Add(new FieldUpdateResult("Mobile", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Mobile", this.QWAddress.Mobile, false)));
            retMessage.results.Add(new FieldUpdateResult("Fax", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "Fax", this.QWAddress.Fax, false)));
            retMessage.results.Add(new FieldUpdateResult("FaxExt", this._QWApp.DocFunctions.SetDocumentHeaderValue(this._ContactTypePrefix + "FaxExt", this.QWAddress.FaxExt, false)));

            // success stays true only when every code is 0; the first non-zero code sets it false
            // and ends the scan.
            retMessage.success = true;

            foreach (FieldUpdateResult result in retMessage.results)
            {
                if (result.result != 0)
                {
                    retMessage.success = false;
                    break;
                }
            }

            // The display is refreshed once, after all writes, whether or not they succeeded.
            this._QWApp.DocFunctions.RefreshDisplay();

            return retMessage;
        }

        /// <summary>
        /// Picks the string, decimal or DateTime setter overload from DataType and ignores the
        /// other two value members. The setter's status is not returned. Any other qwType throws
        /// before anything is written.
        /// </summary>
        public void UpdateDataLinkField(QWMappedField mf)
        {
            switch (mf.DataType)
            {
                case qwType.qwString:
                    this._QWApp.DocFunctions.SetDocumentHeaderValue(mf.QuoteWerksField, mf.StringValue, true);
                    break;
                case qwType.qwDecimal:
                    this._QWApp.DocFunctions.SetDocumentHeaderValue(mf.QuoteWerksField, mf.DecimalValue, true);
                    break;
                case qwType.qwDate:
                    this._QWApp.DocFunctions.SetDocumentHeaderValue(mf.QuoteWerksField, mf.DateValue, true);
                    break;
                default:
                    throw new System.Exception("Unknown qwType Encountered");
            }
        }
    }

    /// <summary>
    /// The result of Update: an overall flag plus one entry per header field, in the order the
    /// fields were written.
    /// </summary>
    public class AddressUpdateResults
    {
        public bool success;
        public System.Collections.Generic.List<FieldUpdateResult> results;
    }

    /// <summary>
    /// Pairs a field's name without its prefix with the short status code its setter returned;
    /// Update treats 0 as success.
    /// </summary>
    public class FieldUpdateResult
    {
        public FieldUpdateResult(string f, short r)
        {
            this.field = f;
            this.result = r;
        }
        public string field { get; set; }
        public short result { get; set; }
    }
}
