/*
 * Holds a mowing plan's settings and converts them to and from JSON. The serializer builds each
 * object through the parameterless constructor, so properties absent from the input keep its
 * defaults. Deserialize and Serialize both run Validate, which resets out-of-range cut pattern and
 * perimeter mode numbers.
 */
using System.Text.Json;

namespace FenroMex.Views
{
    public class MowingPlanJsonProperties
    {
        public double percentspeed { get; set ; }
        public double overlapwidth { get; set; }
        public bool returntostart { get; set; }
        public int cutpattern { get; set; }
        public double stripeangle { get; set; }
        public bool enablepto { get; set; }
        public bool remowperimeter { get; set; }
        public bool sleepwhencomplete { get; set; }
        public int perimetermode { get; set; }
        [System.Text.Json.Serialization.JsonConstructor]
        public MowingPlanJsonProperties()
        {
            returntostart = true;
            stripeangle = 0;
            // Enums are kept as ints, so the JSON carries plain numbers that Validate can
            // range-check.
            cutpattern = (int)CutPattern.Stripe;
            overlapwidth = 20;
            percentspeed = 70;
            enablepto = true;
            remowperimeter = false;
            sleepwhencomplete = false;
            perimetermode = (int)PerimeterMode.PerimeterFirst;
        }

        public static MowingPlanJsonProperties Deserialize(string str)
        {
            // A null string yields a default plan instead of reaching the serializer.
            if(str == null)
            {
                return new MowingPlanJsonProperties();
            }
            MowingPlanJsonProperties result = JsonSerializer.Deserialize<MowingPlanJsonProperties>(str);
            result.Validate();
            return result;
        }

        public string Serialize()
        {
            // Validating before writing means the output never carries an out-of-range pattern or
            // mode number.
            Validate();
            return JsonSerializer.Serialize(this);
        }

        private void Validate()
        {
            // Any value outside 0..Max, such as 3 or -1, falls back to the first.
            if(cutpattern < 0 || cutpattern > (int)CutPattern.Max)
            {
                cutpattern = (int)CutPattern.Stripe;
            }
            // The same range rule applies here, with PerimeterFirst as the fallback.
            if(perimetermode < 0 || perimetermode > (int)PerimeterMode.Max)
            {
                perimetermode = (int)PerimeterMode.PerimeterFirst;
            }
        }
    }
}
