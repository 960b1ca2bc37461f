using System.Text.Json.Serialization;
using Xamarin.Forms;

namespace FenroMex.Models
{
    /// <summary>
    /// A company branch as the backend lists it (api/Company/list); SupportPage colours the one
    /// being supported.
    /// </summary>
    public class Company
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public string BranchName { get; set; }

        [JsonIgnore]
        public string OverallName { get; set; }

        [JsonIgnore]
        public Color Color { get; set; } = Color.Transparent;
    }
}
