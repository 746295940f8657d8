/*
 * Converts nullable TimeSpan values to and from JSON strings of hours and minutes, writing null as
 * "00:00" and reading unparseable input back as zero.
 */
using Newtonsoft.Json;
using System;

namespace SOLRINEX.PipedriveApi.Serializer
{
    public class TimeSpanConverter : JsonConverter<TimeSpan?>
    {
        public const string TimeSpanFormatString = @"hh\:mm";

        public TimeSpanConverter()
        {
        }
        public override void WriteJson(JsonWriter writer, TimeSpan? value, JsonSerializer serializer)
        {
            if (value != null)
            {
                TimeSpan v = (TimeSpan)value;
                // Days and seconds are dropped, so 1.02:30:15 is written as "02:30".
                writer.WriteValue(v.ToString(TimeSpanFormatString));
            }
            else
            {

                writer.WriteValue("00:00");
            }
        }

        public override TimeSpan? ReadJson(JsonReader reader, Type objectType, TimeSpan? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {

            // A failed parse leaves result at TimeSpan.Zero, so this never returns null.
            TimeSpan.TryParseExact((string)reader.Value, TimeSpanFormatString, null, out TimeSpan result);
            return result;
        }
    }
}
