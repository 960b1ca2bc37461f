/*
 * Stores mowing settings and round-trips them through JSON text with System.Text.Json, using
 * defaults when no text is given.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace FenroMex.Views
{

    public class SettingsJsonProperties
    {
        [JsonConstructor]
        public SettingsJsonProperties() : base()
        {
            // JSON lacking a property leaves these defaults in place, since deserialization calls
            // this constructor first.
            mow_speed_percent = 80;
            transport_speed_percent = 100;
            enable_pto = true;
        }
        public static SettingsJsonProperties Deserialize(string str)
        {
            // A null string yields all defaults instead of reaching the serializer.
            if (str == null)
            {
                return new SettingsJsonProperties();
            }
            return System.Text.Json.JsonSerializer.Deserialize<SettingsJsonProperties>(str);
        }
        public string Serialize()
        {
            // Property names appear in the JSON exactly as declared.
            return System.Text.Json.JsonSerializer.Serialize(this);
        } 
        public double mow_speed_percent
        {
            get;
            set;
        }

        public double transport_speed_percent
        {
            get;
            set;
        }
        public bool enable_pto
        {
            get;
            set;
        }
    }
}
