/*
 * Holds one header field's name, label, qwType and value; DataType decides which value member gets
 * used.
 */
using System;

namespace SOLRINEX.VeldaTro
{
    public class QWMappedField
    {
        public string QuoteWerksField;
        public string QuoteWerksLabel;
        public qwType DataType;
        public string StringValue;
        public decimal DecimalValue;
        public DateTime DateValue;
    }
}
