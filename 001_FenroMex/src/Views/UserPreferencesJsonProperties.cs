/*
 * Holds a user's mowing defaults and converts them to and from JSON text; null input yields the
 * constructor's defaults.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenroMex.Views
{
    public class UserPreferencesJsonProperties
    {
        /// <summary>
        /// Property names are written as declared, so JSON keys must match them, and default
        /// matching is case-sensitive.
        /// </summary>
        public double defaultoverlap { get;  set; }
        public int defaultcutpattern { get; set; }
        public double defaultstripeangle { get; set; }
        public double defaultmowspeed { get; set; }
        public int defaultperimetermode { get; set; }

        /// <summary>
        /// The serializer calls this constructor first, so any property missing from the JSON keeps
        /// the default set here.
        /// </summary>
        [JsonConstructor]
        public UserPreferencesJsonProperties()
        {
            this.defaultstripeangle = -1;
            // Enum values are stored as plain ints.
            this.defaultcutpattern = (int)CutPattern.Stripe;
            this.defaultoverlap = 10;
            this.defaultmowspeed = 80;
            this.defaultperimetermode = (int)PerimeterMode.PerimeterFirst;
        }
     
        public static UserPreferencesJsonProperties Deserialize(string str)
        {
           
            UserPreferencesJsonProperties newuserproperties;
            // Only null gets defaults; an empty string reaches the serializer, which throws.
            if (str == null)
            {
                newuserproperties = new UserPreferencesJsonProperties() { };
            }
            else
            {
                newuserproperties= JsonSerializer.Deserialize<UserPreferencesJsonProperties>(str);
            }
            return newuserproperties;
        }
         
        public String Serialize()
        {
         
            return JsonSerializer.Serialize(this);
        }
    }
}
