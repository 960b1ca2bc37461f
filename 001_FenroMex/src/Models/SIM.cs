namespace FenroMexBackend.Models.Telnyx
{
    /// <summary>
    /// A mower's SIM card as the backend reports it (api/Mowers/get_sim_info/{serial}).
    /// </summary>
    public class SIM
    {
        public class ConsumedData
        {
            public string amount { get; set; }
            public string unit { get; set; }
        }

        public string live_data_session { get; set; }
        public string iccid { get; set; }
        public ConsumedData current_billing_period_consumed_data { get; set; }
        public string ipv4 { get; set; }
        public string ipv6 { get; set; }
    }

    /// <summary>
    /// One entry of a SIM's connectivity log.
    /// </summary>
    public class WirelessConnectivityLog
    {
        public string created_at { get; set; }
        public string log_type { get; set; }
        public string state { get; set; }
        public string radio_access_technology { get; set; }
    }
}
