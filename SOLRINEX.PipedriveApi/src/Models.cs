/*
 * Plain classes that Newtonsoft fills from Pipedrive answers and serializes into request bodies;
 * the entity services take them as T or as bodies. Read models such as Deal and Activity mirror
 * answers, while the New and Edited models are bodies: JsonBody drops their null members, so only
 * set nullable members are sent, and the id of an edited object is kept out of the body because it
 * goes in the path. Converters at the end adapt date, due-time and 0/1 flag formats.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SOLRINEX.PipedriveApi.Serializer;
using System;
using System.Collections.Generic;

namespace SOLRINEX.PipedriveApi
{
    // The Pipedrive v1 objects, with the members the CRM link reads or sets. Newtonsoft matches
    // names without regard to case, so only names that differ in more than case carry JsonProperty.

    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        [JsonProperty("active_flag")]
        public bool ActiveFlag { get; set; }
        [JsonProperty("default_currency")]
        public string DefaultCurrency { get; set; }
    }

    public class SearchItem<T>
    {
        public T Item { get; set; }
    }

    public class OrganizationSearchResult
    {
        public List<SearchItem<OrganizationItem>> Items { get; set; }
    }

    public class OrganizationItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class PersonSearchResult
    {
        public List<SearchItem<PersonItem>> Items { get; set; }
    }

    public class PersonItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<string> Emails { get; set; }
        public List<string> Phones { get; set; }
        public OrganizationItem Organization { get; set; }
    }

    public class OrganizationPerson
    {
        public int Id { get; set; }
        public string Name { get; set; }
        [JsonProperty("org_name")]
        public string OrgName { get; set; }
        public List<LabeledValue> Email { get; set; }
        public List<LabeledValue> Phone { get; set; }
    }

    // One entry of a person's email or phone list.
    public class LabeledValue
    {
        public string Value { get; set; }
        public bool Primary { get; set; }
    }

    // A deal's person_id: Pipedrive answers {"name":..,"value":id}.
    public class PersonId
    {
        [JsonProperty("value")]
        public int Id { get; set; }

        /// <summary>
        /// Lets an int be cast to PersonId, e.g. (PersonId)42 gives Id 42.
        /// </summary>
        public static explicit operator PersonId(int id) => new PersonId { Id = id };
        /// <summary>
        /// Equality is by Id and null-safe: two nulls are equal, null and an instance are not, and
        /// two instances with Id 7 are equal.
        /// </summary>
        public static bool operator ==(PersonId a, PersonId b) => ReferenceEquals(a, b) || (!(a is null) && !(b is null) && a.Id == b.Id);
        public static bool operator !=(PersonId a, PersonId b) => !(a == b);
        /// <summary>
        /// Agrees with ==, so either check gives the same answer for two instances.
        /// </summary>
        public override bool Equals(object obj) => obj is PersonId other && other.Id == Id;
        /// <summary>
        /// Equal Ids give equal hashes, keeping hashing in line with Equals.
        /// </summary>
        public override int GetHashCode() => Id;
    }

    // A deal's org_id: Pipedrive answers {"name":..,"value":id}.
    public class OrgId
    {
        [JsonProperty("value")]
        public int Id { get; set; }

    }

    // A deal's user_id: Pipedrive answers {"id":..,"name":..,"value":id}.
    public class UserRef
    {
        public int Id { get; set; }
    }

    public class Deal
    {
        public int id { get; set; }
        public string title { get; set; }
        public decimal? value { get; set; }
        [JsonProperty("currency")]
        public string Currency { get; set; }
        public string status { get; set; }
        public int? pipeline_id { get; set; }
        /// <summary>
        /// Not nullable, so a missing stage_id reads as 0.
        /// </summary>
        public int stage_id { get; set; }
        public int? probability { get; set; }
        /// <summary>
        /// Unlike NewDeal, the answer holds an object here, read through OrgId's value member.
        /// </summary>
        public OrgId org_id { get; set; }
        public PersonId person_id { get; set; }
        [JsonProperty("user_id")]
        public UserRef UserId { get; set; }
        [JsonProperty("add_time")]
        public DateTime? AddTime { get; set; }
        /// <summary>
        /// Read and written as date only, with no time part.
        /// </summary>
        [JsonConverter(typeof(DateOnlyConverter))]
        public DateTime? expected_close_date { get; set; }
        public string cc_email { get; set; }
    }

    public class NewDeal
    {
        public string title { get; set; }
        public decimal? value { get; set; }
        public int? pipeline_id { get; set; }
        /// <summary>
        /// Being an int, stage_id is never null and so is always sent, even when 0.
        /// </summary>
        public int stage_id { get; set; }
        /// <summary>
        /// A body takes the bare id, while a Deal answer holds an object with value.
        /// </summary>
        public int? org_id { get; set; }
        public int? person_id { get; set; }
        public int? probability { get; set; }
        [JsonConverter(typeof(DateOnlyConverter))]
        public DateTime? expected_close_date { get; set; }
    }

    public class EditedDeal : NewDeal
    {
        /// <summary>
        /// Kept out of the body; EditDeal puts it in the path.
        /// </summary>
        [JsonIgnore]
        public int id { get; set; }
        [JsonProperty("currency")]
        public string Currency { get; set; }
        public string status { get; set; }
    }

    public class Pipeline
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool deal_probability { get; set; }
    }

    public class Stage
    {
        public int id { get; set; }
        public string name { get; set; }
        public int deal_probability { get; set; }
    }

    public class Activity
    {
        public int id { get; set; }
        public string subject { get; set; }
        public string type { get; set; }
        public DateTime? due_date { get; set; }
        [JsonConverter(typeof(DueTimeConverter))]
        public TimeSpan? due_time { get; set; }
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan? duration { get; set; }
        /// <summary>
        /// Written as 1 or 0 and read from either a boolean or a number.
        /// </summary>
        [JsonConverter(typeof(NumberBooleanConverter))]
        public bool? done { get; set; }
        public int? user_id { get; set; }
    }

    public class NewActivity
    {
        public string subject { get; set; }
        public string type { get; set; }
        /// <summary>
        /// Sent as given, with no date conversion, unlike Activity's due_date.
        /// </summary>
        public string due_date { get; set; }
        public string due_time { get; set; }
        [JsonConverter(typeof(TimeSpanConverter))]
        public TimeSpan? duration { get; set; }
        [JsonConverter(typeof(NumberBooleanConverter))]
        public bool? done { get; set; }
        public string note { get; set; }
        public int? user_id { get; set; }
        public int? deal_id { get; set; }
        /// <summary>
        /// Not nullable, so it is always sent, false unless set.
        /// </summary>
        public bool active_flag { get; set; }
    }

    public class EditedActivity : NewActivity
    {
        /// <summary>
        /// Kept out of the body; EditActivity puts it in the path.
        /// </summary>
        [JsonIgnore]
        public int id { get; set; }
    }

    public class ActivityType
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class Note
    {
        public string content { get; set; }
        public int? deal_id { get; set; }
        [JsonConverter(typeof(NumberBooleanConverter))]
        public bool? pinned_to_deal_flag { get; set; }
    }

    public class Field
    {
        public string Key { get; set; }
        public string Name { get; set; }
        [JsonProperty("field_type")]
        public string FieldType { get; set; }
        [JsonProperty("edit_flag")]
        public bool EditFlag { get; set; }
        /// <summary>
        /// FieldsEntityService sets this to true on the copies it makes of subfields; parent fields
        /// keep whatever the answer holds.
        /// </summary>
        [JsonProperty("is_subfield")]
        public bool IsSubfield { get; set; }
        public List<Option> options { get; set; }
    }

    public class Option
    {
        public string id { get; set; }
        public string label { get; set; }
    }

    // Named as the entity of an entity service; their JSON is read through GetJsonByID.
    public class Organization
    {
    }

    public class Person
    {
    }

    public class File
    {
    }

    // Pipedrive dates are "YYYY-MM-DD".
    internal class DateOnlyConverter : IsoDateTimeConverter
    {
        public DateOnlyConverter()
        {
            // Applies to both reading and writing, so the time of day is dropped on the way out.
            DateTimeFormat = "yyyy-MM-dd";
        }
    }

    // A due time is "HH:MM", or "" or null when the activity has none: that reads as no time.
    internal class DueTimeConverter : TimeSpanConverter
    {
        public override TimeSpan? ReadJson(JsonReader reader, Type objectType, TimeSpan? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Only a non-empty string reaches the base converter; null, "" and non-string tokens
            // all give null.
            return reader.Value is string text && text != "" ? base.ReadJson(reader, objectType, existingValue, hasExistingValue, serializer) : null;
        }
    }

    // Pipedrive takes its 0/1 flags as numbers and answers them as booleans.
    internal class NumberBooleanConverter : JsonConverter<bool?>
    {
        public override void WriteJson(JsonWriter writer, bool? value, JsonSerializer serializer)
        {
            // Both null and false are written as 0; only true gives 1.
            writer.WriteValue(value == true ? 1 : 0);
        }

        public override bool? ReadJson(JsonReader reader, Type objectType, bool? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null reads as null rather than false.
            if (reader.Value == null)
            {
                return null;
            }
            // A boolean is kept as it is; a number is true when nonzero, so 1 gives true and 0
            // gives false.
            return reader.Value is bool flag ? flag : Convert.ToInt64(reader.Value) != 0;
        }
    }
}
