/*
 * Checks that a nullable TimeSpan field marked with TimeSpanConverter round-trips through Json.NET
 * as an "hh:mm" string.
 */
using System;
using Newtonsoft.Json;
using SOLRINEX.PipedriveApi.Serializer;
using Xunit;

namespace SOLRINEX.Tests
{
    public class TimeSpanConverterTests
    {
        private class Holder
        {
            [JsonConverter(typeof(TimeSpanConverter))]
            public TimeSpan? Duration;
        }

        [Fact]
        public void WritesAndReadsHoursAndMinutes()
        {
            string json = JsonConvert.SerializeObject(new Holder { Duration = new TimeSpan(1, 30, 0) });
            // One hour thirty minutes is written as "01:30": the hour is padded to two digits and
            // no seconds part appears.
            Assert.Equal("{\"Duration\":\"01:30\"}", json);
            Assert.Equal(new TimeSpan(2, 5, 0), JsonConvert.DeserializeObject<Holder>("{\"Duration\":\"02:05\"}").Duration);
        }
    }
}
