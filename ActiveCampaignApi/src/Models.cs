using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActiveCampaignApi
{
    // The API's records as CRMManager uses them. Ids and numbers often come as strings ("12"),
    // which Newtonsoft converts to the numeric members.

    public class ACUser
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
    }

    public class ACContact
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public int? Orgid { get; set; }
        public string OrgName { get; set; }
    }

    public class ACAccount
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// An account custom field value. The API gives a single value as a string and a
    /// multi-value (checkbox, multiselect) as an array; both are read into FieldValue.
    /// </summary>
    public class ACAccountFieldValue
    {
        public int AccountId { get; set; }
        public int CustomFieldId { get; set; }
        [JsonConverter(typeof(StringListConverter))]
        public List<string> FieldValue { get; set; } = new List<string>();
        /// <summary>
        /// When true the values are sent as an array, otherwise the first value as a string.
        /// </summary>
        [JsonIgnore]
        public bool MultiValue { get; set; }
    }

    public class ACContactFieldValue
    {
        public int Contact { get; set; }
        public int Field { get; set; }
        public FieldValue Value { get; set; }
    }

    public class ACDealFieldValue
    {
        public int DealId { get; set; }
        public int CustomFieldId { get; set; }
        public FieldValue FieldValue { get; set; }
    }

    /// <summary>
    /// A custom field value as the API writes it: a string (String) or an array of strings
    /// (StringArray). Numbers are read as their text.
    /// </summary>
    [JsonConverter(typeof(FieldValueConverter))]
    public class FieldValue
    {
        public string String { get; set; }
        public string[] StringArray { get; set; }
    }

    /// <summary>
    /// A deal. Value is in cents; Status is 0 open, 1 won, 2 lost; Group is the pipeline.
    /// </summary>
    public class ACDeal
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Account { get; set; }
        public int Contact { get; set; }
        public int Group { get; set; }
        public int Stage { get; set; }
        public int Owner { get; set; }
        public int Value { get; set; }
        public string Currency { get; set; }
        public int Status { get; set; }
        public int? Percent { get; set; }
        public DateTime? Cdate { get; set; }
    }

    public class ACAccountField
    {
        public int Id { get; set; }
        public string FieldLabel { get; set; }
        public string FieldType { get; set; }
    }

    public class ACContactField
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
    }

    public class ACDealField
    {
        public int Id { get; set; }
        public string FieldLabel { get; set; }
        public string FieldType { get; set; }
    }

    public class ACPipeline
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    public class ACStage
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A deal task. DueDate and Edate (end) bound the task; Status is 0 open, 1 done; Relid is
    /// the deal. Members left null are not sent, so an edit keeps their stored values.
    /// </summary>
    public class ACTask
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Note { get; set; }
        [JsonProperty("duedate")]
        public DateTime? DueDate { get; set; }
        public DateTime? Edate { get; set; }
        public int? DealTasktype { get; set; }
        public int? Status { get; set; }
        public int? User { get; set; }
        public int? Assignee { get; set; }
        /// <summary>
        /// The v3 deal task has no assigned-date field, so this is kept here but not sent.
        /// </summary>
        [JsonIgnore]
        public DateTime? AssignedDate { get; set; }
        public int? Relid { get; set; }
    }

    public class ACTaskType
    {
        public int Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// A note on the deal whose id is Relid.
    /// </summary>
    public class ACNote
    {
        public string Note { get; set; }
        public int Relid { get; set; }
    }

    public class ACEventTrackingEvent
    {
        public ACEventTrackingEvent(string name)
        {
            Name = name;
        }
        public string Name { get; set; }
    }

    internal class FieldValueConverter : JsonConverter<FieldValue>
    {
        public override FieldValue ReadJson(JsonReader reader, Type objectType, FieldValue existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token is JArray array)
            {
                return new FieldValue { StringArray = array.Select(t => t.ToString()).ToArray() };
            }
            return new FieldValue { String = token.ToString() };
        }

        public override void WriteJson(JsonWriter writer, FieldValue value, JsonSerializer serializer)
        {
            if (value == null || (value.String == null && value.StringArray == null))
            {
                writer.WriteNull();
            }
            else if (value.String != null)
            {
                writer.WriteValue(value.String);
            }
            else
            {
                new JArray(value.StringArray).WriteTo(writer);
            }
        }
    }

    internal class StringListConverter : JsonConverter<List<string>>
    {
        public override List<string> ReadJson(JsonReader reader, Type objectType, List<string> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
            {
                return new List<string>();
            }
            if (token is JArray array)
            {
                return array.Select(t => t.ToString()).ToList();
            }
            return new List<string> { token.ToString() };
        }

        public override void WriteJson(JsonWriter writer, List<string> value, JsonSerializer serializer)
        {
            new JArray(value ?? new List<string>()).WriteTo(writer);
        }
    }
}
