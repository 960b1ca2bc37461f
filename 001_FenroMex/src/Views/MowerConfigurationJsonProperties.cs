/*
 * Holds the mower's settings with default values, reads them from a JSON string while pulling
 * out-of-range values back into range, and writes them back to JSON. Values read through
 * Deserialize keep the login index, corrections source and contrast within their limits; setting
 * the properties directly does not.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenroMex.Views
{
    public class MowerConfigurationJsonProperties
    {
        public int corrections_source { get; set; }         // 0-none, 1-NTRIP, 2-ReferenceStation
        public int selected_ntrip_login { get; set; }       // index
        public List<string> ntrip_logins { get; set; }      // url, username
        public bool low_fuel_return { get; set; }
        public double display_contrast { get; set; }
        public bool enhanced_pid { get; set; } // if true: enhanced pid implementation, if false: simple pid implementation

        /// <summary>
        /// The serializer runs this constructor first, so any property absent from the JSON keeps
        /// the default set here.
        /// </summary>
        [JsonConstructor]
        public MowerConfigurationJsonProperties()
        {
            corrections_source = 0;
            selected_ntrip_login = 0;
            ntrip_logins = new List<string>();
            low_fuel_return = true;
            display_contrast = 0.9607843137254902;
            enhanced_pid = true;
        }

        // magically deserialize from a string
        public static MowerConfigurationJsonProperties Deserialize(string str)
        {
            MowerConfigurationJsonProperties config = JsonSerializer.Deserialize<MowerConfigurationJsonProperties>(str);

            // Logins are stored as flat pairs, so five entries give two logins and the odd
            // leftover entry is ignored.
            int count = config.ntrip_logins.Count / 2;
            if (config.selected_ntrip_login >= count)
            {
                config.selected_ntrip_login = count - 1;
            }
            // With an empty list, count is 0 and the index first drops to -1, so this check lifts
            // it to 0.
            if (config.selected_ntrip_login < 0)
            {
                config.selected_ntrip_login = 0;
            }

            if (config.corrections_source < 0)
            {
                config.corrections_source = 0;
            }
            else if (config.corrections_source > 2)
            {
                config.corrections_source = 2;
            }

            // Clamps contrast to the range 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0.
            config.display_contrast = Math.Max(0, Math.Min(1, config.display_contrast));

            return config;
        }

        // magically serialize to a string
        public string Serialize()
        {
            return JsonSerializer.Serialize<MowerConfigurationJsonProperties>(this);
        }
    }
}
