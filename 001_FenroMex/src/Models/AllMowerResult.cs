using System.Text.Json.Serialization;
using Xamarin.Forms;

namespace FenroMex.Models
{
    /// <summary>
    /// A mower of any branch, as the backend lists it for support users (api/mowers/list_all).
    /// </summary>
    public class AllMowerResult
    {
        public int MachineSerialNumber { get; set; }
        public long BranchId { get; set; }

        [JsonIgnore]
        public string Serial { get; set; }

        [JsonIgnore]
        public string Branch { get; set; }

        [JsonIgnore]
        public Color Color { get; set; } = Color.Transparent;
    }
}
