/*
 * Keeps one TLS connection to the data server open on a background thread and converts between
 * framed binary messages and mower state. Public methods called from UI code only build frames and
 * queue them in messages_to_send_, or set flags; the connection thread connects, logs in with the
 * token from Login, and is the only code that writes to the stream, draining those queues on each
 * pass. Incoming bytes arrive through a chain of BeginRead callbacks that split the stream into
 * frames and pass each one to OnMessage. OnMessage updates mowers_, status_string_ and the
 * per-serial MowerDetails, and raises MowerDataUpdate or MowerMapUpdate. Every frame starts with a
 * little-endian 4-byte total length followed by a 2-byte ControllerMessageType.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Diagnostics;

using System.IO;

using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Xamarin.Forms;
using Xamarin.Forms.Maps;

using System.Threading;

using FenroMex.Models;
using FenroMex.Views;

using System.Text.Json;
using System.Text.Json.Serialization;

using System.IO.Compression;

namespace FenroMex
{
    public class ControllerConnection
    {
        /// <summary>
        /// Occupancy grid for one mower, built from a MowerObstacles message and stored in that
        /// mower's MowerDetails as well as passed to MowerMapUpdate.
        /// </summary>
        public class ObstacleMap
        {
            /// <summary>
            /// Built from the first two doubles of the message body.
            /// </summary>
            public Position bottom_left;
            public float bearing;
            public float width_m;
            /// <summary>
            /// Grid dimensions in cells; data always holds exactly w * h entries.
            /// </summary>
            public int w, h;
            /// <summary>
            /// One ARGB value per cell: opaque red where the received byte was non-zero, 0
            /// elsewhere.
            /// </summary>
            public int[] data;
            /// <summary>
            /// Taken from the serial field of the message header, not from the body.
            /// </summary>
            public uint mower_serial_number;
        }

        /// <summary>
        /// Raised on the thread that completes the socket read, once per aggregate update, with the
        /// same list that mowers_ now refers to.
        /// </summary>
        public event Action<List<MowerData> > MowerDataUpdate;
        /// <summary>
        /// Raised on the receive thread after the map has already been stored in the mower's
        /// details.
        /// </summary>
        public event Action<ObstacleMap> MowerMapUpdate;

        /// <summary>
        /// Created at most once by StartThread and never replaced.
        /// </summary>
        private Thread server_connection_thread_;

        /// <summary>
        /// Set by Logout or when OnMessage asks to drop the link; the connection thread clears it
        /// after disconnecting.
        /// </summary>
        private bool should_disconnect_;

        /// <summary>
        /// While null the connection thread stays offline and polls once a second; the value is
        /// read once per connection attempt.
        /// </summary>
        private String login_token_;

        /// <summary>
        /// Written only by the connection thread; it becomes true as soon as the TCP connect
        /// succeeds, before the TLS handshake and login.
        /// </summary>
        private bool is_connected_;

        /// <summary>
        /// Recounted only inside AnyMowersConnected, so it reflects the mower list as of the last
        /// call there.
        /// </summary>
        private uint connected_mowers_;

        /// <summary>
        /// Guards mowers_ and status_string_, which the receive callback replaces while UI code
        /// reads them.
        /// </summary>
        private Mutex status_mutex_;

        /// <summary>
        /// Guards push_notification_token_ and its updated flag, which are set from any thread and
        /// consumed by the connection thread.
        /// </summary>
        private Mutex push_notification_mutex_;

        private string push_notification_token_;

        /// <summary>
        /// True when the token has changed since it was last sent; the connection thread clears it
        /// after sending.
        /// </summary>
        private bool push_notification_token_updated_ = false;

        /// <summary>
        /// Public and unsynchronized; a non-null value is sent once as a ChangeUserCompany frame on
        /// the next connected pass and then reset to null.
        /// </summary>
        public uint? branch_to_join_;

        /// <summary>
        /// Complete frames waiting to be written; producers and the connection thread lock on the
        /// list itself, and the thread sends them in insertion order and then clears the list.
        /// </summary>
        private List<byte[]> messages_to_send_;
        /// <summary>
        /// One line per mower this user controls, or the fixed text used when there are none.
        /// </summary>
        private String status_string_;

        /// <summary>
        /// Never modified in place; each aggregate update swaps in a new list, so a list handed out
        /// earlier stays unchanged.
        /// </summary>
        private List<MowerData> mowers_;
        /// <summary>
        /// Pending (serial, pin) pairs that the connection thread turns into UserConnect frames and
        /// then discards.
        /// </summary>
        private List<(uint, int)> mowers_to_connect_to_;

        /// <summary>
        /// Last raw state byte reported for each serial, written on every aggregate update.
        /// </summary>
        private Dictionary<uint, int> mower_states_;

        /// <summary>
        /// Per-serial details gathered from many message types; entries are created on first
        /// mention and are never removed, even across reconnects.
        /// </summary>
        private Dictionary<uint, MowerDetails> mower_details_;

        /// <summary>
        /// Returns the existing entry for a serial, or creates an empty one and registers it, so
        /// callers can always mutate the result in place and the change is kept.
        /// </summary>
        private MowerDetails GetMowerDetailStruct(uint serial_number)
        {
            MowerDetails details_struct;

            if (mower_details_.TryGetValue(serial_number, out details_struct))
            {
                return details_struct;
            }
            else
            {
                details_struct = new MowerDetails();

                mower_details_.Add(serial_number, details_struct);

                return details_struct;
            }
        }


        /// <summary>
        /// All collections and mutexes are created here because the connection thread, the receive
        /// callbacks and UI callers use them without null checks.
        /// </summary>
        public ControllerConnection()
        {
            status_mutex_ = new Mutex();
            push_notification_mutex_ = new Mutex();

            messages_to_send_ = new List<byte[]>();

            // Matches the text OnMessage uses when no controlled mower appears in an update.
            status_string_ = "No Mowers Connected";

            mowers_ = new List<MowerData>();

            mowers_to_connect_to_ = new List<(uint, int)>();

            mower_states_ = new Dictionary<uint, int>();

            mower_details_ = new Dictionary<uint, MowerDetails>();
        }

        /// <summary>
        /// Writes straight to the stream instead of queuing, so it must only run on the connection
        /// thread, which is the only writer.
        /// </summary>
        void SendCompanyJoin(SslStream sslStream, uint branch_id)
        {
            // Capacity is the exact frame size (16-byte header plus a 4-byte branch id); the
            // length field is taken from it, and GetBuffer returns exactly those 20 bytes only
            // while nothing beyond the capacity is written.
            var ms = new MemoryStream(20);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)ControllerMessageType.ChangeUserCompany);
            writer.Write((byte)1);
            writer.Write((byte)0);
            // Header serial fields are zero because this frame concerns the user rather than a
            // mower; the branch id follows as the body.
            writer.Write((uint)0);
            writer.Write((uint)0);
            writer.Write(((uint)branch_id));

            sslStream.Write(ms.GetBuffer());
            sslStream.Flush();
        }

        /// <summary>
        /// Also writes directly to the stream, so it may only run on the connection thread; the
        /// frame is a 16-byte header, a 4-byte length and the ASCII token.
        /// </summary>
        void SendNotificationToken(SslStream sslStream, string phone_token)
        {
            // 20 plus the character count is exact because Encoding.ASCII emits one byte per
            // character, replacing any non-ASCII character with a single '?'.
            var ms = new MemoryStream(20 + phone_token.Length);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)ControllerMessageType.PhoneInfo);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)0);
            writer.Write((uint)phone_token.Length);
            writer.Write(Encoding.ASCII.GetBytes(phone_token));

            sslStream.Write(ms.GetBuffer());
            sslStream.Flush();
        }

        /// <summary>
        /// State passed through the BeginRead callback chain for one connection;
        /// buffer[0..buffer_size) holds received bytes not yet parsed into complete frames.
        /// </summary>
        class ConnectionInfo
        {
            public byte[] buffer;
            public int buffer_size;

            public SslStream ssl;

            public Socket tcp_socket;
        }

        private static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Validate certificate against a hardcoded certificte to
            // deter man in the middle attack.  Client does not 
            // trust server, server can redistribute new certificates
            // with the app if needed
            if (((X509Certificate2)certificate).Thumbprint !=
                Constants.DataServerThumbprint)
            {
                // Rejected before the policy errors are checked, so a certificate that fails the
                // pin is refused even when the chain would be valid.
                Console.WriteLine("Certificate mismatch! Is this a MITM attack?");
                return false;
            }


            // Only reached once the thumbprint matches the pinned value.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // Chain errors alone are accepted because the pin has already matched; a name
            // mismatch, a missing certificate or any combination that includes them is not equal
            // to this value and falls through to rejection.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
                return true;
            else
                Console.WriteLine("Certificate error: {0}", sslPolicyErrors);

            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }

        /// <summary>
        /// Input layout: a 4-byte decompressed length followed by a gzip stream; the result always
        /// has exactly the declared length.
        /// </summary>
        static public byte[] decompress(byte[] gzBuffer)
        {
            MemoryStream ms = new MemoryStream();

            // At least the 4-byte length prefix must be present, otherwise the read below would
            // run past the array.
            if (gzBuffer == null || gzBuffer.Length < 4)
            {
                throw new InvalidDataException("Compressed buffer is too short.");
            }
           
            // BitConverter uses the machine byte order, which matches the little-endian prefix on
            // little-endian platforms.
            int msgLength = BitConverter.ToInt32(gzBuffer, 0);

            if (msgLength < 0)
            {
                throw new InvalidDataException("Invalid decompressed length.");
            }
            // Only the gzip part is copied into the stream; the prefix is not part of the
            // compressed data.
            ms.Write(gzBuffer, 4, gzBuffer.Length - 4);
            
            // Sized from the prefix rather than from the data, so a declared length of 0 returns
            // an empty array without reading anything.
            byte[] buffer = new byte[msgLength];
            
            // Rewinds after the copy, otherwise the decompressor would start at the end of the
            // stream and read nothing.
            ms.Position = 0;
            using (System.IO.Compression.GZipStream decompressionStream = new GZipStream(ms, CompressionMode.Decompress))
            {
                int total_read = 0;
                // Read may return fewer bytes than requested, so it loops until the buffer is full
                // or the stream ends; if the gzip data is shorter than declared (for example 4
                // bytes for a prefix of 6), the tail stays zero.
                while (total_read < buffer.Length)
                {
                    int bytes_read = decompressionStream.Read(buffer, total_read, buffer.Length - total_read);
                    if (bytes_read == 0)
                    {
                        break;
                    }
                    total_read += bytes_read;
                }
            }
            
            return buffer;
        }

        /// <summary>
        /// Decodes one complete frame whose first message_size bytes are in buffer, and updates
        /// shared state for its type; it returns true only when the connection should be dropped
        /// (KickReason or a protocol version mismatch), while unknown types and rejected payloads
        /// return false.
        /// </summary>
        private bool OnMessage(byte[] buffer, int message_size, SslStream ssl)
        {
            // Skips the 4-byte length field; the reader then sees type, version, reserved, serial
            // and a second reserved word, 12 bytes of header before the body.
            var str = new MemoryStream(buffer, 4, message_size - 4);
            var reader = new BinaryReader(str);

            // Inbound frames take the mower serial from the first word after the version bytes,
            // which is where every handler below gets serial_number.
            ControllerMessageType message_type = (ControllerMessageType)reader.ReadUInt16();
            reader.ReadByte(); // version
            reader.ReadByte(); // reserved
            
            UInt32 serial_number = reader.ReadUInt32();
            reader.ReadUInt32(); // reserved

            if (message_type == ControllerMessageType.AggregateMowerUpdate)
            {
                // A frame with no room for the 4-byte mower count is ignored rather than treated
                // as a disconnect.
                if (message_size - 16 < 4)
                {
                    return false;
                }
                int mower_count = reader.ReadInt32();
                int expected_size = mower_count * 58 + 4;
                
                String new_string = "";
                List<MowerData> new_mower_data = new List<MowerData>();

                // Each record is 39 fixed bytes plus a status string of up to 255 ASCII bytes,
                // whose length is given by the preceding byte.
                for (int i = 0; i < mower_count; i++)
                {
                    var mower_id = reader.ReadUInt32();
                    var lat = reader.ReadDouble();
                    var lon = reader.ReadDouble();
                    var heading = reader.ReadSingle();
                    var speed = reader.ReadSingle();
                    var mower_state = reader.ReadByte();
                    var progress = reader.ReadByte();
                    var plan_position = reader.ReadInt16();
                    var fuel_level = reader.ReadSByte();
                    var voltage = reader.ReadByte();
                    var mower_info = reader.ReadByte();
                    var flags = reader.ReadByte();
                    var time_remaining = reader.ReadUInt16();
                    var status_string_length = reader.ReadByte();
                    
                    var byte_str = reader.ReadBytes(status_string_length);

                    var full_status_string = Encoding.ASCII.GetString(byte_str);

                    MowerData mower_data = new MowerData();

                    mower_data.serial_number = mower_id;
                    mower_data.lat = lat;
                    mower_data.lon = lon;
                    mower_data.speed = speed;

                    mower_data.heading = heading;
                    mower_data.state = (MowerState)mower_state;
                    mower_data.progress = progress;
                    mower_data.fuel_level = fuel_level;
                    mower_data.flags = flags;

                    mower_data.time_remaining = time_remaining;

                    // 255 is a sentinel stored as -1; any other byte is tenths of a volt, so 124
                    // becomes 12.4.
                    if (voltage == 255)
                    {
                        mower_data.voltage = -1.0f;
                    }
                    else
                    {
                        mower_data.voltage = (float)voltage / 10.0f;
                    }


                    // The text before the first '~' is the status and the text after it is the
                    // mode change reason, so "A~B" gives status A and reason B, and a string
                    // without '~' gives a null reason.
                    var status_string = full_status_string.Split('~');

                    mower_data.status_string = status_string[0];

                    if (status_string.Length > 1)
                    {
                        mower_data.mode_change_reason = status_string[1];
                    }
                    else
                    {
                        mower_data.mode_change_reason = null;
                    }

                    mower_data.plan_position = plan_position;

                    // The raw byte is stored as a char; MowerData turns it into the RGB and name
                    // used for NotifyUser titles.
                    mower_data.accent_color = (char)mower_info;

                    MowerDetails details = GetMowerDetailStruct(mower_id);
                    
                    // Note: Copy BEFORE we set details_struct.current_plan_is_new = false

                    mower_data.details = details.Copy();

                    // Clearing the flag after the copy means a CurrentPlan appears as new in
                    // exactly one aggregate update.
                    details.current_plan_is_new = false;

                    if (details.controller != null)
                    {                        
                        // Requires App.CurrentUser.UserIdentifierString to parse as an int; if it
                        // does not, int.Parse throws and ReceiveCallback's catch closes the
                        // socket.
                        mower_data.connected = ((details.controller.id) == int.Parse(App.CurrentUser.UserIdentifierString));
                        // A controller id of 0 means no one controls the mower, so it counts as
                        // neither this user nor another user.
                        mower_data.other_user_connected = details.controller.id != 0 && !((details.controller.id) == int.Parse(App.CurrentUser.UserIdentifierString));
                    }
                    else
                    {
                        mower_data.connected = false;
                        mower_data.other_user_connected = false;
                    }

                    new_mower_data.Add(mower_data);
                    // Records the raw state byte, not the MowerState cast.
                    mower_states_[mower_id] = mower_state;

                    // Only mowers this user controls go into the status text, for example "12:
                    // Mowing 40%" while mowing or "12: Paused" otherwise.
                    if (mower_data.connected)
                    {
                        if (mower_data.state == MowerState.Mowing)
                        {
                            new_string += mower_id.ToString() + ": Mowing " + mower_data.progress.ToString() + "%\n";
                        }
                        else
                        {
                            new_string += mower_id.ToString() + ": " + mower_data.state.ToString() + "\n";
                        }
                    }
                }
                if (new_string.Length == 0)
                {
                    new_string = "No Mowers Connected";
                }

                // The list and the text are swapped together under the mutex, so readers never see
                // text from one update and mowers from another.
                status_mutex_.WaitOne();
                status_string_ = new_string;
                mowers_ = new_mower_data;
                status_mutex_.ReleaseMutex();

                // The handler runs on the receive thread, so subscribers must marshal to the UI
                // thread themselves.
                if (MowerDataUpdate != null)
                {
                    MowerDataUpdate(new_mower_data);
                }

            }
            else if (message_type == ControllerMessageType.MowerObstacles)
            {
                // Body: corner lat/lon, bearing, width in meters, w, h, then a length-prefixed
                // block that decompress expects to start with its own 4-byte size.
                double lat = reader.ReadDouble();
                double lon = reader.ReadDouble();
                float bearing = reader.ReadSingle();
                float width_m = reader.ReadSingle();
                int w = reader.ReadInt32();
                int h = reader.ReadInt32();
                int data_length = reader.ReadInt32();

                // Rejects negative sizes, grids whose cell count would overflow an int, blocks too
                // short for decompress's prefix, and blocks longer than the bytes left in this
                // frame.
                if (w < 0 || h < 0 || (long)w * h > int.MaxValue ||
                    data_length < 4 || data_length > str.Length - str.Position)
                {
                    return false;
                }

                byte[] data = reader.ReadBytes(data_length);

                data = decompress(data);

                // decompress returns exactly its declared length, so a declared size below w * h
                // is rejected here; for example w = 3, h = 2 needs at least 6 bytes.
                if (data.Length < w * h)
                {
                    return false;
                }

                int[] pixels = new int[w * h];

                // Opaque red in ARGB; cells whose byte is 0 stay fully transparent.
                const int ARGB_RED = unchecked((int)0xffff0000);

                for (int i = 0; i < (w * h); i++)
                {
                    pixels[i] = (data[i] > 0) ? ARGB_RED : 0;
                }

                ObstacleMap map = new ObstacleMap();
                map.w = w;
                map.h = h;
                map.data = pixels;
                map.bottom_left = new Position(lat, lon);
                map.bearing = bearing;
                map.width_m = width_m;
                map.mower_serial_number = serial_number;

                // Stored before the event fires, so a handler that reads the mower's details
                // already sees the new map.
                GetMowerDetailStruct(serial_number).obstacle_map = map;

                if (MowerMapUpdate != null)
                {
                    MowerMapUpdate(map);
                }
            }
            else if (message_type == ControllerMessageType.ControllingUserChange)
            {
                // Body: controller user id, then a 4-byte length and that many name bytes in
                // Encoding.Default.
                UInt32 id = reader.ReadUInt32();
                string username = Encoding.Default.GetString(reader.ReadBytes(reader.ReadInt32()));

                ControllerInfo controller = new ControllerInfo();

                controller.id = id;
                controller.name = username;

                // The controller recorded here decides the connected and other_user_connected
                // flags that the next aggregate update computes.
                GetMowerDetailStruct(serial_number).controller = controller;
            }
            else if (message_type == ControllerMessageType.MowerVehicleInfo)
            {
                // These JSON payloads are stored as raw strings in the details; nothing here
                // parses them.
                string json = Encoding.Default.GetString(reader.ReadBytes(reader.ReadInt32()));

                GetMowerDetailStruct(serial_number).mower_vehicle_info = json;
            }
            else if (message_type == ControllerMessageType.MowerDiagnostics)
            {
                string json = Encoding.Default.GetString(reader.ReadBytes(reader.ReadInt32()));

                GetMowerDetailStruct(serial_number).mower_diagnostics = json;
            }
            else if (message_type == ControllerMessageType.MowerConfiguration)
            {
                string json = Encoding.Default.GetString(reader.ReadBytes(reader.ReadInt32()));

                GetMowerDetailStruct(serial_number).configuration = json;
            }
            else if (message_type == ControllerMessageType.MowerLogResponse)
            {
                string json = Encoding.Default.GetString(reader.ReadBytes(reader.ReadInt32()));

                GetMowerDetailStruct(serial_number).mower_fault_log = json;
            }
            else if (message_type == ControllerMessageType.MowerRuntimeSettings)
            {
                string json = Encoding.Default.GetString(reader.ReadBytes(reader.ReadInt32()));

                GetMowerDetailStruct(serial_number).runtime_settings = json;
            }
            else if (message_type == ControllerMessageType.EStopStatus)
            {
                // Body: network id, signed status byte, 16-bit signal, then signed battery and
                // packet percentage bytes, read in that order.
                MowerDetails details = GetMowerDetailStruct(serial_number);
                
                EStopInfo info = new EStopInfo();

                info.network_id = reader.ReadUInt32();
                info.status = (EStopStatus)reader.ReadSByte();
                info.signal = reader.ReadInt16();
                info.battery = reader.ReadSByte();
                info.packet_percent = reader.ReadSByte();

                details.estop = info;
            }
            else if (message_type == ControllerMessageType.RecordedPerimeter)
            {
                System.Console.WriteLine("Got recorded perimeter");

                // Body: plan id, point count, then a latitude/longitude pair of doubles per point.
                UInt32 plan_id = reader.ReadUInt32();
                UInt32 count = reader.ReadUInt32();

                List<Position> points = new List<Position>();

                for (int i = 0; i < count; i++)
                {
                    double lat = reader.ReadDouble();
                    double lon = reader.ReadDouble();

                    points.Add(new Position(lat, lon));
                }




                // The acknowledgement is 16 header bytes plus the plan id, echoing the mower
                // serial in the second header word.
                MemoryStream ms = new MemoryStream(20);
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write((uint)ms.Capacity);
                writer.Write((ushort)(ControllerMessageType.RecordedPerimeterAck));
                writer.Write((byte)1);
                writer.Write((byte)0);
                writer.Write((uint)0);
                writer.Write((uint)serial_number);
                writer.Write((uint)plan_id);
                // Sent by the connection thread, the only writer of the stream.
                lock (messages_to_send_)
                {
                    messages_to_send_.Add(ms.GetBuffer());
                }


                // Only forwarded while a plan page is active; HandlePerimeter runs on a
                // thread-pool task, not on the receive thread or the UI thread.
                if (PlanPage.active_page_ != null)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        PlanPage.active_page_.HandlePerimeter(points);
                    });
                }
            }
            else if (message_type == ControllerMessageType.NewMowerPlan)
            {
                // Only the plan id is used, and it appears in both the notification text and its
                // tag.
                int plan_id = reader.ReadInt32();
                App.notifications_.SendNotification("New Plan Recorded", "Plan: " + plan_id.ToString(), -1.0d, "plan " + plan_id.ToString(), 0);
            }
            else if (message_type == ControllerMessageType.NotifyUser)
            {
                uint mower_serial = serial_number;

                // Body: length-prefixed ASCII text followed by a type byte.
                string message = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));
                byte type = reader.ReadByte();

                // Type 2 is shown as a modal alert on the main thread instead of as a
                // notification.
                if (type == 2)
                {                    

                    Device.BeginInvokeOnMainThread(new System.Action(async () =>
                    {
                        await (Application.Current.MainPage as AppShell).CurrentPage.DisplayAlert("Notice", message, "Ok");
                    }));
                    return false;
                }

                // Serial 0 means the message is not tied to a mower, so it is shown under a
                // generic title with no tag or color.
                if (mower_serial == 0)
                {
                    App.notifications_.SendNotification("Notice", message, 10.0d, "", 0);
                    return false;
                }

                int rgb = 0;
                String color = "";

                // Uses the accent color from the last aggregate update; if the mower is not
                // listed, rgb stays 0 and the title omits the color name.
                foreach (var mower in mowers_)
                {
                    if (mower.serial_number == mower_serial)
                    {
                        rgb = mower.GetAccentColorRGB();
                        color = mower.GetAccentColorName();
                        break;
                    }
                }

                String title;

                if (color.Length > 0)
                {
                    title = "Mower Message (" + color + ", " + mower_serial.ToString() + ")";
                }
                else
                {
                    title = "Mower Message (" + mower_serial.ToString() + ")";
                }


                
                // The tag includes the serial, so notifications from different mowers carry
                // different tags.
                App.notifications_.SendNotification(title, message, 10.0d, "mower " + mower_serial.ToString(), rgb);
            }
            else if (message_type == ControllerMessageType.MowerHomePosition)
            {
                // Body is a single latitude/longitude pair stored as the mower's home position.
                double lat = reader.ReadDouble();
                double lon = reader.ReadDouble();

                Position pos = new Position(lat, lon);

                GetMowerDetailStruct(serial_number).home_position = pos;
            }
            else if (message_type == ControllerMessageType.CurrentPlan)
            {
                // Body: point count, then one latitude/longitude pair per point.
                UInt32 point_count = reader.ReadUInt32();

                List<Position> points = new List<Position>();

                for (int i = 0; i < point_count; i++)
                {
                    double lat = reader.ReadDouble();
                    double lon = reader.ReadDouble();

                    points.Add(new Position(lat, lon));
                }

                // Marks the plan as new; the next aggregate update copies the flag into that
                // mower's data and then clears it.
                GetMowerDetailStruct(serial_number).current_plan_is_new = true;
                GetMowerDetailStruct(serial_number).current_plan = points;
            }
            else if (message_type == ControllerMessageType.CurrentBounds)
            {
                // Body: exterior point count and points, then an exclusion count and, for each
                // exclusion, its own point count and points.
                UInt32 point_count = reader.ReadUInt32();

                List<Position> points = new List<Position>();

                for (int i = 0; i < point_count; i++)
                {
                    double lat = reader.ReadDouble();
                    double lon = reader.ReadDouble();

                    points.Add(new Position(lat, lon));
                }

                List<List<Position>> exclusion_zones = new List<List<Position>>();

                uint exclusion_count = reader.ReadUInt32();

                for (int i = 0; i < exclusion_count; i++)
                {
                    UInt32 exclusion_point_count = reader.ReadUInt32();

                    List<Position> exclusion_points = new List<Position>();

                    for (int j = 0; j < exclusion_point_count; j++)
                    {
                        double lat = reader.ReadDouble();
                        double lon = reader.ReadDouble();

                        exclusion_points.Add(new Position(lat, lon));
                    }

                    exclusion_zones.Add(exclusion_points);
                }

                RecordedPlan plan = new RecordedPlan();
                plan.exterior_bounds = points;
                plan.exclusion_zones = exclusion_zones;

                GetMowerDetailStruct(serial_number).recorded_plan = plan;
            }
            else if (message_type == ControllerMessageType.MowerVersionInfo)
            {
                

                // Fields are read in the fixed wire order; each string is a 4-byte length followed
                // by ASCII bytes, and each flag is a byte where any non-zero value means true.
                double management_version = reader.ReadDouble();

                double installed_version = reader.ReadDouble();

                string installed_channel = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));

                double available_version = reader.ReadDouble();

                string available_channel = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));
                bool update_available = (reader.ReadByte() != 0);
                bool requires_update_before_starting = (reader.ReadByte() != 0);

                string changelog = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));

                string additional_version_info = "Unknown";

                // The extra version text is optional: a frame that ends after the changelog still
                // parses and keeps "Unknown".
                if (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    additional_version_info = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));
                }

                MowerDetails details = GetMowerDetailStruct(serial_number);

                details.latest_version = available_version; // get part of data struct
                details.current_version = installed_version; // get part of data struct

                details.required_update = requires_update_before_starting;
                details.update_available = update_available;
                details.update_changelog = changelog;
                details.current_management_version = management_version;
                details.current_release_channel = installed_channel;
                details.latest_release_channel = available_channel;

                details.additional_version_info = additional_version_info;
            }
            else if (message_type == ControllerMessageType.ObstacleBounds)
            {
                // Body: object count, then for each object its point count, a type byte and the
                // points; the count comes before the type byte.
                UInt32 object_count = reader.ReadUInt32();

                List<Object> objects = new List<Object>();

                for (int i = 0; i < object_count; i++)
                {
                    UInt32 point_count = reader.ReadUInt32();
                    Object obj = new Object();

                    obj.type = reader.ReadByte();
                    obj.polygon = new List<Position>();

                    for (int j = 0; j < point_count; j++)
                    {
                        double lat = reader.ReadDouble();
                        double lon = reader.ReadDouble();

                        obj.polygon.Add(new Position(lat, lon));
                    }

                    objects.Add(obj);
                }

                GetMowerDetailStruct(serial_number).objects = objects;
            }
            else if (message_type == ControllerMessageType.KickReason)
            {
                // Only code 0 has a specific message; any other code shows a generic reason.
                int reasonCode = reader.ReadInt32();

                string reason = "Unknown Reason";

                if (reasonCode == 0)
                {
                    reason = "Already connected. Please disconnect your other devices, restart and try again.";
                }

                Device.BeginInvokeOnMainThread(new System.Action(() =>
                {
                    Shell.Current.DisplayAlert("Kicked From Server", reason, "OK");
                }));
                // Returning true makes ReceiveCallback set should_disconnect_ and stop reading;
                // the connection thread then disconnects.
                return true;
            }
            else if (message_type == ControllerMessageType.ProtocolVersion)
            {
                var protocol_version = reader.ReadUInt32();

                // A mismatch alerts the user and drops the connection; a matching version changes
                // nothing.
                if (protocol_version != Constants.ProtocolVersion)
                {
                    Device.BeginInvokeOnMainThread(new System.Action(() =>
                    {
                        Shell.Current.DisplayAlert("Protocol Mismatch", "Please Update Your App To Continue", "OK");
                    }));
                    return true;
                }
            }
            else if (message_type == ControllerMessageType.CurrentFaults)
            {
                uint declaration_count = reader.ReadUInt32();

                // Each fault needs at least a 4-byte length, so the count cannot exceed the
                // remaining bytes divided by 4; with 20 bytes left, at most 5 faults are accepted.
                if (declaration_count > (str.Length - str.Position) / 4)
                {
                    return false;
                }

                string[] faults = new string[declaration_count];
                
                for (int i = 0; i < declaration_count; i++)
                {
                    string fault = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));
                    faults[i] = fault;
                }
                
                GetMowerDetailStruct(serial_number).faults = faults;
            }else if (message_type == ControllerMessageType.PlanHistoryResponse)
            {
                // Unlike the other JSON handlers, this payload is decoded as ASCII rather than
                // Encoding.Default.
                string json = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));

                GetMowerDetailStruct(serial_number).mower_plan_history = json;
            }

            return false;
        }

        /// <summary>
        /// Completion callback for each BeginRead: it appends new bytes, processes every complete
        /// frame now buffered, moves leftovers to the front and starts the next read, so exactly
        /// one read is pending at a time per connection.
        /// </summary>
        private void ReceiveCallback(IAsyncResult result)
        {
            var connection_info = (ConnectionInfo)result.AsyncState;


            try
            {
                int bytes_read = connection_info.ssl.EndRead(result);

                // Zero bytes means the peer closed the stream; closing the socket lets the
                // connection thread see !s.Connected and reconnect.
                if (bytes_read == 0)
                {
                    connection_info.tcp_socket.Close();
                    return;                    
                }

                connection_info.buffer_size += bytes_read;

                // 16 bytes is the smallest valid frame; fewer bytes cannot even hold a full
                // header.
                while (connection_info.buffer_size >= 16)
                {
                    // The length field is little-endian and counts the whole frame, including
                    // these 4 bytes.
                    int message_size = ((connection_info.buffer[3] << 24) +
                                        (connection_info.buffer[2] << 16) +
                                        (connection_info.buffer[1] << 8) +
                                        (connection_info.buffer[0]));

                    // A size below the header length or above the 5,000,000-byte buffer can never
                    // be satisfied, so the connection is closed instead of waiting forever.
                    if (message_size < 16 || message_size > connection_info.buffer.Length)
                    {
                        Console.WriteLine("Received message with invalid size {0}.", message_size);
                        connection_info.tcp_socket.Close();
                        return;
                    }

                    // The frame is only partly here; leave it buffered and read more.
                    if (connection_info.buffer_size < message_size)
                    {
                        break;
                    }

                    bool disconnect = OnMessage(connection_info.buffer, message_size, connection_info.ssl);

                    // Returns without starting another read, so no more frames are processed on
                    // this connection.
                    if (disconnect)
                    {
                        should_disconnect_ = true;
                        return;
                    }

                    // memmove the remaining data
                    for (int i = message_size; i < connection_info.buffer_size; i++)
                    {
                        connection_info.buffer[i - message_size] = connection_info.buffer[i];
                    }

                    connection_info.buffer_size -= message_size;
                }

                int bytes_left = connection_info.buffer.Length - connection_info.buffer_size;

                // A full buffer that still holds no complete frame cannot make progress, so the
                // socket is closed.
                if (bytes_left == 0)
                {
                    Console.WriteLine("Received message too large for buffer at >{0} bytes.", 
                                      connection_info.buffer_size);
                    connection_info.tcp_socket.Close();
                    return;
                }

                // Read more data
                connection_info.ssl.BeginRead(connection_info.buffer,
                    connection_info.buffer_size,
                    connection_info.buffer.Length - connection_info.buffer_size, 
                    new AsyncCallback(ReceiveCallback),
                    connection_info);
            }
            catch (SocketException se)
            {
                // Any failure closes the socket and ends the read chain; reconnecting is left to
                // the connection thread.
                connection_info.tcp_socket.Close();
                Console.WriteLine("Socket exception: " + se.SocketErrorCode.ToString());
            }
            catch (Exception e)
            {
                connection_info.tcp_socket.Close();
                Console.WriteLine("Exception: " + e); 
            }
        }

        /// <summary>
        /// Clearing the token keeps the connection thread from reconnecting after it drops the
        /// current link, until Login supplies a new token.
        /// </summary>
        public void Logout()
        {
            should_disconnect_ = true;
            login_token_ = null;
        }

        /// <summary>
        /// Takes effect on the next connection attempt; an open connection keeps the token it
        /// logged in with.
        /// </summary>
        public void Login(String token)
        {
            login_token_ = token;
        }

        /// <summary>
        /// Reports TCP-level connectivity as last set by the connection thread, which may be before
        /// TLS and login have finished.
        /// </summary>
        public bool Connected()
        {
            return is_connected_;
        }

        /// <summary>
        /// Returns the count from the most recent AnyMowersConnected call and does not recount.
        /// </summary>
        public uint ConnectedMowers()
        {
            return connected_mowers_;
        }

        /// <summary>
        /// Also refreshes connected_mowers_ as a side effect, counting the mowers this user
        /// controls in the current list.
        /// </summary>
        public bool AnyMowersConnected()
        {
            bool connected = false;
            connected_mowers_ = 0;
            status_mutex_.WaitOne();
            foreach (MowerData data in mowers_)
            {
                if (data.connected)
                {
                    connected = true;
                    connected_mowers_++;
                }
            }
            status_mutex_.ReleaseMutex();
            return connected;
        }

        //
        // probably can be called from anywhere (android thread)
        //
        public void SetPushNotificationToken(string token)
        {
            // Sets the flag and the token together under the mutex so the connection thread never
            // sends a token without seeing the flag or the other way round.
            push_notification_mutex_.WaitOne();

            push_notification_token_updated_ = true;
            push_notification_token_ = token;

            push_notification_mutex_.ReleaseMutex();
        }

        /// <summary>
        /// Picks the position of the last connected mower in the list, or the first mower if none
        /// is connected; a mower at exactly 0,0 is treated the same as no position.
        /// </summary>
        public Position GetCenterPosition()
        {
            Position best_position = new Position(0.0d, 0.0d);
            status_mutex_.WaitOne();
            foreach (MowerData data in mowers_)
            {
                if (data.connected || (best_position.Latitude == 0.0d && best_position.Longitude == 0.0d))
                {
                    best_position = new Position(data.lat, data.lon);
                }
            }
            status_mutex_.ReleaseMutex();

            // With no usable mower position it returns a fixed coordinate instead of 0,0.
            if (best_position.Latitude == 0.0d && best_position.Longitude == 0.0d)
            {
                best_position = new Position(44.601484, -88.048759);
            }
            return best_position;
        }

        /// <summary>
        /// Only queues the request; the connection thread sends it as a UserConnect frame with the
        /// current user preferences on its next connected pass.
        /// </summary>
        public void ConnectToMower(uint id, int pin)
        {
            lock (mowers_to_connect_to_)
            {
                mowers_to_connect_to_.Add((id, pin));
            }
        }

        /// <summary>
        /// Queues one SetMowerUserPreferences frame per controlled mower while holding
        /// status_mutex_, so the set of mowers cannot change midway.
        /// </summary>
        public void UpdateUserPreferences(string config)
        {
            status_mutex_.WaitOne();
            foreach (MowerData data in mowers_)
            {
                if (data.connected)
                {
                    // 20 plus the character count is exact: a 16-byte header, a 4-byte length and
                    // one ASCII byte per character.
                    var ms = new MemoryStream(20 + config.Length);
                    BinaryWriter writer = new BinaryWriter(ms);
                    writer.Write((uint)ms.Capacity);
                    writer.Write((ushort)ControllerMessageType.SetMowerUserPreferences);
                    writer.Write((byte)1);
                    writer.Write((byte)0);
                    writer.Write((uint)0);

                    writer.Write((uint)data.serial_number);

                    writer.Write((uint)config.Length);
                    writer.Write(Encoding.ASCII.GetBytes(config));

                    lock (messages_to_send_)
                    {
                        messages_to_send_.Add(ms.GetBuffer());
                    }
                }
            }
            status_mutex_.ReleaseMutex();
        }

        /// <summary>
        /// Holds status_mutex_ while SendCommandMessage takes the messages_to_send_ lock, so those
        /// two locks are taken in that order here.
        /// </summary>
        public void PauseAllMowers()
        {
            status_mutex_.WaitOne();
            foreach (MowerData data in mowers_)
            {
                if (data.connected)
                {
                    SendCommandMessage(ControllerMessageType.CommandPause, data.serial_number);
                }
            }
            status_mutex_.ReleaseMutex();            
        }

        public void ResumeAllMowers()
        {
            status_mutex_.WaitOne();
            foreach (MowerData data in mowers_)
            {
                if (data.connected)
                {
                    SendCommandMessage(ControllerMessageType.CommandResume, data.serial_number);
                }
            }
            status_mutex_.ReleaseMutex();
            
        }

        /// <summary>
        /// 16 bytes is the header alone; the serial in the second header word is the whole request.
        /// </summary>
        public void DisconnectFromMower(uint serial_number)
        {
            var ms = new MemoryStream(16);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)ControllerMessageType.UserDisconnect);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            } 
        }

        public void PauseMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandPause, serial_number);
        }

        /// <summary>
        /// Every simple mower command uses this header-only frame; the command is the message type
        /// and the mower is the serial in the final header word.
        /// </summary>
        public void SendCommandMessage(ControllerMessageType type, UInt32 serial_number)
        {
            var ms = new MemoryStream(16);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)type);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        /// <summary>
        /// 32 bytes: the 16-byte header followed by two doubles for latitude and longitude.
        /// </summary>
        public void MowerGoTo(uint serial_number, double lat, double lon)
        {
            var ms = new MemoryStream(32);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)ControllerMessageType.CommandGoTo);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);
            writer.Write((double)lat);
            writer.Write((double)lon);

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        public void MowerSetHome(uint serial_number, double lat, double lon)
        {
            var ms = new MemoryStream(32);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)ControllerMessageType.SetHomePosition);
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);
            writer.Write((double)lat);
            writer.Write((double)lon);

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        public void CancelMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandCancelPlan, serial_number);
        }

        public void UpdateMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandUpdate, serial_number);
        }

        public void SoftRestartMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandSoftRestart, serial_number);
        }

        public void PairActuatorMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandPairActuators, serial_number);
        }

        public void ReloadCalibrationMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandReloadCalibration, serial_number);
        }

        public void CheckUpdatesMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandCheckUpdates, serial_number);
        }

        public void HardRestartMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandHardRestart, serial_number);
        }

        public void ResumeMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandResume, serial_number);
        }

        public void StartMowerEngine(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandStartEngine, serial_number);
        }

        public void ReturnHomeMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandGoHome, serial_number);
        }

        public void PlanAroundMower(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandPlanAround, serial_number);
        }

        public void RequestMowerLogs(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandRequestMowerLogs, serial_number);
        }

        public void RequestMowerPlans(uint serial_number)
        {
            SendCommandMessage(ControllerMessageType.CommandRequestPlanHistory, serial_number);
        }

        /// <summary>
        /// Returns the current list reference; because updates replace mowers_ rather than change
        /// it, the caller's list stays fixed while later updates arrive.
        /// </summary>
        public List<MowerData> GetMowers()
        {
            status_mutex_.WaitOne();
            var ret = mowers_;
            status_mutex_.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// Legacy LoadPlan form: format byte 0, then a 4-byte length and the plan serialized to
        /// JSON as ASCII, giving 16 + 1 + 4 + length bytes.
        /// </summary>
        public void SendPlan(uint serial_number, PlanSelectPage.MowedPlan plan)
        {
            var new_str = JsonSerializer.Serialize(plan);

            MemoryStream ms = new MemoryStream(21 + new_str.Length);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)(ControllerMessageType.LoadPlan));
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);
            writer.Write((byte)0); // legacy format
            writer.Write((uint)new_str.Length);
            writer.Write(Encoding.ASCII.GetBytes(new_str));

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        /// <summary>
        /// Newer LoadPlan form with format byte 1: exterior points, exclusion polygons and a
        /// length-prefixed properties string.
        /// </summary>
        public void SendPlan(uint serial_number, MowingPlan plan, MowSection section)
        {
            List<Position> bounds = section.GetPoints();
                
            List<List<Position>> exclusions = section.GetExclusionPoints();

            int sizeOfExclusions = 0;

            foreach (var exclusion in exclusions)
            {
                // Each exclusion takes a 4-byte point count plus 16 bytes per point; for example a
                // 5-point exclusion adds 84 bytes.
                sizeOfExclusions += 4 + exclusion.Count * 8 * 2;// 4 pos count, 2 doubles
            }

            // Missing properties are sent as an empty JSON object, so the length prefix is never
            // negative and the body is always present.
            var properties = Encoding.ASCII.GetBytes(plan.Properties == null ? "{}" : plan.Properties);
            
            // Exact size: 16 header + 16 per bound point + 4 bound count + 4 exclusion count + 1
            // format byte + 4 properties length + exclusions + properties.
            MemoryStream ms = new MemoryStream(16 + bounds.Count * 8 * 2 + 4 + 4 +1+4+ sizeOfExclusions + properties.Length);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)(ControllerMessageType.LoadPlan));
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);
            writer.Write((byte)1); // new format
            // The bound count is a signed int while the exclusion counts below are unsigned; both
            // are 4 bytes on the wire.
            writer.Write((int)bounds.Count);
            foreach (var pos in bounds)
            {
                writer.Write(pos.Latitude);
                writer.Write(pos.Longitude);
            }

            writer.Write((uint)exclusions.Count);
            foreach (var exclusion in exclusions)
            {
                writer.Write((uint)exclusion.Count);
                foreach (var pos in exclusion)
                {
                    writer.Write(pos.Latitude);
                    writer.Write(pos.Longitude);
                }
            }

            // Write mower properties

            writer.Write((uint)properties.Length);
            writer.Write(properties);

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        public void SendConfig(uint serial_number, string config)
        {
            // 20 plus the character count: a 16-byte header, a 4-byte length and one ASCII byte
            // per character of the configuration.
            MemoryStream ms = new MemoryStream(20 + config.Length);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)(ControllerMessageType.SetMowerConfiguration));
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);
            writer.Write((int)config.Length);
            writer.Write(Encoding.ASCII.GetBytes(config));

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        public void SendSettings(uint serial_number, string settings)
        {
            MemoryStream ms = new MemoryStream(20 + settings.Length);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write((uint)ms.Capacity);
            writer.Write((ushort)(ControllerMessageType.SetMowerRuntimeSettings));
            writer.Write((byte)1);
            writer.Write((byte)0);
            writer.Write((uint)0);
            writer.Write((uint)serial_number);
            writer.Write((int)settings.Length);
            writer.Write(Encoding.ASCII.GetBytes(settings));

            lock (messages_to_send_)
            {
                messages_to_send_.Add(ms.GetBuffer());
            }
        }

        // probably called from a separate thread (not ui thread)
        public string GetStatusString()
        {
            // The status string is only read under the mutex because the receive callback swaps it
            // together with mowers_.
            status_mutex_.WaitOne();
            var ret = status_string_;
            status_mutex_.ReleaseMutex();
            return ret;
        }

        public void StartThread()
        {
            // Later calls do nothing; the thread is a background thread, so it does not keep the
            // process alive on exit.
            if (server_connection_thread_ == null)
            {
                server_connection_thread_ = new Thread(ConnectionThread);

                server_connection_thread_.IsBackground = true;

                server_connection_thread_.Start();
            }
        }

        /// <summary>
        /// Runs forever as a state machine: while connected it services queues and heartbeats; when
        /// the socket has dropped it cleans up; with no token it waits; otherwise it connects,
        /// performs TLS, logs in and starts the receive chain.
        /// </summary>
        void ConnectionThread()
        {
            Socket s = null;
            SslStream sslStream = null;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            listenSocket.Bind(new IPEndPoint(IPAddress.Any, 10000));
            listenSocket.Blocking = false;

            var rxBuffer = new Byte[1000*1000];

            while (true)
            {
                if (s != null && s.Connected)
                {
                    try
                    {
                        // Takes a disconnect request from Logout or the receive callback; after
                        // Disconnect the next pass finds the socket closed and goes to cleanup and
                        // reconnect.
                        if (should_disconnect_)
                        {
                            should_disconnect_ = false;

                            if (s.Connected)
                            {
                                s.Disconnect(true);
                                is_connected_ = false;

                                Thread.Sleep(5000);
                            }

                            continue;
                        }

                    // Frames are written inside the lock, so ConnectToMower calls made during this
                    // pass block until the list has been sent and cleared.
                    lock (mowers_to_connect_to_)
                    {   
                        foreach ((uint, int) mower in mowers_to_connect_to_)
                        {
                            // The display name is a fixed placeholder; the body is mower serial,
                            // pin, the length-prefixed name and the length-prefixed serialized
                            // user preferences.
                            var name = "Todo User";

                            var user_config = SettingsPage.GetUserPreferences().Serialize();

                            // Exact size: a 16-byte header, 4 for the pin, a 4-byte name length
                            // plus the name, and a 4-byte preferences length plus the preferences.
                            var ms = new MemoryStream(24 + name.Length + 4 + user_config.Length);
                            BinaryWriter writer = new BinaryWriter(ms);
                            writer.Write((uint)ms.Capacity);
                            writer.Write((ushort)ControllerMessageType.UserConnect);
                            writer.Write((byte)1);
                            writer.Write((byte)0);
                            writer.Write((uint)0);
                            writer.Write((uint)mower.Item1);
                            writer.Write((uint)mower.Item2);
                            writer.Write((uint)name.Length);
                            writer.Write(Encoding.ASCII.GetBytes(name));

                            writer.Write((uint)user_config.Length);
                            writer.Write(Encoding.ASCII.GetBytes(user_config));

                            sslStream.Write(ms.GetBuffer());
                        }
                        mowers_to_connect_to_.Clear();
                    }

                    // This is the only place queued frames reach the stream; they go out in the
                    // order they were queued.
                    lock (messages_to_send_)
                    {
                        foreach (byte[] msg in messages_to_send_)
                        {
                            sslStream.Write(msg);
                        }
                        messages_to_send_.Clear();
                    }

                    // Sends the token only when it changed since it was last sent, so each new
                    // token is written once per connection.
                    push_notification_mutex_.WaitOne();

                    if (push_notification_token_updated_)
                    {
                        SendNotificationToken(sslStream, push_notification_token_);
                        push_notification_token_updated_ = false;
                    }

                    push_notification_mutex_.ReleaseMutex();

                    // A branch id set by other code is sent once and then cleared.
                    if (branch_to_join_ != null)
                    {
                        SendCompanyJoin(sslStream, (uint)branch_to_join_);
                        branch_to_join_ = null;
                    }

                    // Sends a header-only heartbeat whenever more than a second has passed since
                    // the last one, and flushes so it is not held in the stream.
                    if (sw.ElapsedMilliseconds > 1000)
                    {
                        var ms = new MemoryStream(16);
                        BinaryWriter writer = new BinaryWriter(ms);
                        writer.Write((uint)ms.Capacity);
                        writer.Write((ushort)(ControllerMessageType.Heartbeat));
                        writer.Write((byte)1);
                        writer.Write((byte)0);
                        writer.Write((uint)0);
                        writer.Write((uint)0);

                        sslStream.Write(ms.GetBuffer());
                        sslStream.Flush();
                        sw.Restart();
                    }
                }
                    catch (Exception ae) when (ae is AggregateException || ae is ObjectDisposedException || ae is System.IO.IOException)
                    {
                        var ie = ae.InnerException;

                        s.Close();
                        s = null;
                        is_connected_ = false;

                        Thread.Sleep(5000);
                    }
                    // Every pass while connected returns to the top of the loop, so none of the
                    // connect logic below runs.
                    continue;
                }


                // The receive callback closes the socket on errors or end of stream; this cleans
                // up after it and waits before reconnecting.
                if (s != null && !s.Connected)
                {
                    s.Close();
                    s = null;
                    is_connected_ = false;
                    
                    Thread.Sleep(5000);
                    continue;
                }

                if (login_token_ == null)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                // Copied once so a concurrent Logout that nulls login_token_ cannot change the
                // token between the size computation and the write below.
                String token_to_send = login_token_;

                try
                {
                    string endpoint;
                    int port;


                    {
                        endpoint = Constants.DataServerAddress;
                        // The address is the same for both servers; only the port depends on the
                        // test-server setting.
                        port = SettingsPage.UseTestServer() ? Constants.TestDataServerPort : Constants.DataServerPort;
                    }

                    s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    s.Blocking = true;

                    // BeginConnect with a 5-second wait gives a connect timeout; on timeout the
                    // socket is closed and the attempt is retried after a pause.
                    IAsyncResult result = s.BeginConnect(endpoint, port, null, null);

                    bool success = result.AsyncWaitHandle.WaitOne(5000, true);

                    if (!success)
                    {
                        s.Close();
                        s = null;
                        is_connected_ = false;

                        Thread.Sleep(5000);
                        continue;
                    }


                    System.Console.WriteLine("Connected to server.");
                    // Set before the TLS handshake, so Connected() can report true during a
                    // handshake that later fails.
                    is_connected_ = true;

                    try
                    {
                        // The pinned-thumbprint check in ValidateServerCertificate decides whether
                        // the handshake succeeds.
                        sslStream = new SslStream(
                            new NetworkStream(s),
                            false,
                            new RemoteCertificateValidationCallback(ValidateServerCertificate),
                            null
                            );

                        sslStream.AuthenticateAsClient("data-server.example");
                    }
                    catch (System.IO.IOException)
                    {
                        s.Close();
                        s = null;
                        is_connected_ = false;

                        Thread.Sleep(5000);
                        continue;
                    }
                    catch (AuthenticationException e)
                    {
                        Console.WriteLine("Exception: {0}", e.Message);
                        if (e.InnerException != null)
                        {
                            Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                        }
                        Console.WriteLine("Authentication failed - closing the connection.");
                        s.Close();
                        s = null;
                        is_connected_ = false;

                        Thread.Sleep(5000);
                        continue;
                    }


                    // The login frame has version byte 0 and no length prefix for the token; its
                    // length is implied by the frame size, which is 16 plus the token length.
                    var login_data = new MemoryStream(token_to_send.Length + 16);
                    BinaryWriter writer = new BinaryWriter(login_data);
                    writer.Write((uint)login_data.Capacity);
                    writer.Write((ushort)ControllerMessageType.UserInfo);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    writer.Write((uint)0);
                    writer.Write((uint)0);
                    writer.Write(Encoding.Default.GetBytes(token_to_send));

                    sslStream.Write(login_data.GetBuffer());

                    sslStream.Flush();

                    // A known token is sent right after login whether or not it changed, because a
                    // new connection has not received it yet.
                    push_notification_mutex_.WaitOne();
                    
                    if (push_notification_token_ != null)
                    {
                        SendNotificationToken(sslStream, push_notification_token_);
                        push_notification_token_updated_ = false;
                    }

                    push_notification_mutex_.ReleaseMutex();

                    // Applies the app's supporting branch on every connection, separately from the
                    // one-time branch_to_join_ request.
                    if (App.SupportingBranchId != null)
                    {
                        SendCompanyJoin(sslStream, (uint)App.SupportingBranchId);
                    }

                    ConnectionInfo connect_info = new ConnectionInfo();

                    // A fresh 5,000,000-byte buffer is allocated per connection; any incoming
                    // frame larger than this makes ReceiveCallback close the socket.
                    connect_info.buffer = new byte[5000000];

                    connect_info.ssl = sslStream;
                    connect_info.tcp_socket = s;

                    // Starts the receive chain; from here on ReceiveCallback owns reading, and
                    // this thread only writes.
                    sslStream.BeginRead(
                        connect_info.buffer,
                        0,
                        connect_info.buffer.Length,
                        new AsyncCallback(ReceiveCallback),
                        connect_info
                    );
                }
                catch (Exception e) when (e is SocketException || e is System.IO.IOException)
                {
                    System.Console.WriteLine("Not connected to server.");
                    s?.Close();
                    s = null;
                    is_connected_ = false;

                    Thread.Sleep(5000);
                    continue;
                }

            }
        }
    }
}
