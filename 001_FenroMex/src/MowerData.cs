using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace FenroMex
{
    /// <summary>
    /// One mower as the last AggregateMowerUpdate reported it, with a copy of what the connection
    /// knows about it beside that.
    /// </summary>
    public class MowerData
    {
        public uint serial_number;
        public double lat;
        public double lon;
        public float speed;
        public float heading;
        public MowerState state;
        public int progress;
        public float fuel_level;
        public byte flags;
        public int time_remaining;
        public float voltage;
        public string status_string;
        public string mode_change_reason;
        public int plan_position;
        public char accent_color;
        public MowerDetails details;
        public bool connected;
        public bool other_user_connected;

        /// <summary>The accent colour as opaque ARGB; 0 when the mower reports none.</summary>
        public int GetAccentColorRGB()
        {
            Color color = GetAccentColor();
            return color == Color.Default ? 0 : (int)(0xFF000000 | (uint)((int)(color.R * 255) << 16 | (int)(color.G * 255) << 8 | (int)(color.B * 255)));
        }

        public string GetAccentColorName()
        {
            switch (accent_color)
            {
                case 'p': return "Purple";
                case 'w': return "White";
                case 'b': return "Blue";
                default: return "";
            }
        }

        public Color GetAccentColor()
        {
            switch (accent_color)
            {
                case 'p': return Color.Purple;
                case 'w': return Color.White;
                case 'b': return Color.Blue;
                default: return Color.Default;
            }
        }
    }

    /// <summary>
    /// What the connection keeps for each mower between updates.
    /// </summary>
    public class MowerDetails
    {
        public ControllerInfo controller;
        public string mower_vehicle_info;
        public string mower_diagnostics;
        public string configuration;
        public string mower_fault_log;
        public string runtime_settings;
        public EStopInfo estop;
        public Position home_position;
        public List<Position> current_plan;
        public bool current_plan_is_new;
        public RecordedPlan recorded_plan;
        public double latest_version;
        public double current_version;
        public double current_management_version;
        public bool required_update;
        public bool update_available;
        public string update_changelog;
        public string current_release_channel;
        public string latest_release_channel;
        public string additional_version_info;
        public List<Object> objects;
        public string[] faults;
        public string mower_plan_history;
        public ControllerConnection.ObstacleMap obstacle_map;

        public MowerDetails Copy()
        {
            return (MowerDetails)MemberwiseClone();
        }
    }

    /// <summary>The user controlling a mower; id 0 when nobody does.</summary>
    public class ControllerInfo
    {
        public uint id;
        public string name;
    }

    public class EStopInfo
    {
        public uint network_id;
        public EStopStatus status;
        public short signal;
        public sbyte battery;
        public sbyte packet_percent;
    }

    /// <summary>An outline and its keepouts, as a mower recorded them.</summary>
    public class RecordedPlan
    {
        public List<Position> exterior_bounds;
        public List<List<Position>> exclusion_zones;
    }

    /// <summary>An obstacle that a mower reports around itself.</summary>
    public class Object
    {
        public byte type;
        public List<Position> polygon;
    }
}
