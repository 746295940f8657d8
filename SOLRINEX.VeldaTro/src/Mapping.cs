/*
 * Links a QuoteWerks field and label to a CRM entity, key, name and type, with an Action and a
 * value slot for string, decimal or date. Public fields only.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class Mapping
    {

        public int Id;
        public string QuoteWerksField;
        public string QuoteWerksLabel;
        public qwType DataType;
        public string CRMEntity;
        public string CRMKey;
        public string CRMFieldName;
        public string CRMFieldType;
        public bool CRMWritable;
        public bool CustomField;
        public string Action;
        public string StringValue;
        public decimal? DecimalValue;
        public DateTime? DateValue;
    }
}
