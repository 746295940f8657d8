/*
 * Describes one CRM field by entity, key, name, type and writability; both constructors mark it as
 * a custom field unless told otherwise.
 */
namespace SOLRINEX.VeldaTro
{
    public class Field
    {
        public string Entity { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string FieldType { get; set; }
        public bool Writable { get; set; }
        public bool CustomField { get; set; }

        public Field()
        {
            CustomField = true;
        }

        /// <summary>
        /// customfield defaults to true, so a caller must pass false to mark a built-in field.
        /// </summary>
        public Field(string entity, string key, string name, string fieldtype, bool writable, bool customfield = true)
        {
            Entity = entity;
            Key = key;
            Name = name;
            FieldType = fieldtype;
            Writable = writable;
            CustomField = customfield;
        }
    }
}
