/*
 * A popup that fetches a list of mount points from a server and port and lets the user pick one.
 * When it appears, it sends an HTTP GET for "/" over a raw TCP socket on a worker thread and reads
 * the whole reply, ungzipping it if needed. Each body line whose first semicolon-separated field
 * is "STR" becomes one item. Items are sorted and added to the bound collection on the main
 * thread. Tapping an item or cancelling pops the popup, and OnDisappearing hands the chosen item,
 * or null, to every PageDisapearing subscriber.
 */
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MountPointPopup : PopupPage
    {
        public ObservableCollection<MountPoint> Items { get; }
        public Command<MountPoint> SelectItemCommand { get; }

        private string server_;
        private string port_;

        /// <summary>
        /// Items and SelectSelectItemCommand are assigned before InitializeComponent so the XAML
        /// bindings find them. These properties raise no change notification, so assigning them
        /// later would leave the bindings empty.
        /// </summary>
        public MountPointPopup(string server, string port)
        {
            server_ = server;
            port_ = port;
            BindingContext = this;
            Items = new ObservableCollection<MountPoint>();
            SelectItemCommand = new Command<MountPoint>(OnItemSelected);

            InitializeComponent();
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The network work runs off the UI thread and is not awaited, so the page shows at
            // once with its activity indicator.
            _ = Task.Run(async () =>
            {
                List<MountPoint> mountPointList = await HttpRequestAsync();

                // Items is bound to the UI, so it is filled on the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ActivityIndicator.IsVisible = false;
                    foreach (MountPoint mount_point in mountPointList)
                    {
                        Items.Add(mount_point);
                    }
                });
            });
        }
        /// <summary>
        /// Any failure is caught below: a bad port string, a connect that doesn't finish within
        /// 5000 ms, or a network error. It shows an alert and closes the popup, and the list
        /// returned is whatever was parsed before the failure, which may be empty.
        /// </summary>
        async Task<List<MountPoint>> HttpRequestAsync()
        {
            List<MountPoint> mountPointList = new List<MountPoint>();
            try
            {
                int port = int.Parse(port_);

                using (var tcp = new TcpClient())
                {
                    tcp.ReceiveTimeout = 5000;
                    tcp.SendTimeout = 10000;

                    if (!tcp.ConnectAsync(server_, port).Wait(5000))
                    {
                        throw new Exception("fail");
                    }

                    using (var stream = tcp.GetStream())
                    {
                        var requestBuilder = new StringBuilder();
                        requestBuilder.Append("GET / HTTP/1.1\r\n");
                        requestBuilder.Append("Host:" + server_ + ":" + port_ + "\r\n");
                        // The copy below reads until the server closes the connection, so asking
                        // for close keeps it from waiting on a kept-alive socket.
                        requestBuilder.Append("Connection: close\r\n");
                        requestBuilder.Append("\r\n");


                        byte[] request = System.Text.Encoding.ASCII.GetBytes(requestBuilder.ToString());

                        await stream.WriteAsync(request, 0, request.Length);

                        using (var memory = new MemoryStream())
                        {
                            await stream.CopyToAsync(memory);

                            memory.Position = 0;
                            var data = memory.ToArray();

                            // index is the offset just past the blank line that ends the headers,
                            // i.e. the first byte of the body.
                            var index = BinaryMatch(data, Encoding.ASCII.GetBytes("\r\n\r\n")) + 4;
                            var header = Encoding.ASCII.GetString(data, 0, index);

                            memory.Position = index;
                            string result = String.Empty;
                            if (header.IndexOf("Content-Encoding: gzip") > 0)
                            {
                                // GZipStream reads the memory stream from its current position,
                                // which was set to the start of the body above.
                                using (var decompress = new System.IO.Compression.GZipStream(memory, System.IO.Compression.CompressionMode.Decompress))
                                {
                                    using (var decompressedMemory = new MemoryStream())
                                    {
                                        decompress.CopyTo(decompressedMemory);

                                        decompressedMemory.Position = 0;
                                        result = System.Text.Encoding.UTF8.GetString(decompressedMemory.ToArray());

                                    }
                                }
                            }
                            else
                            {
                                result = Encoding.UTF8.GetString(data, index, data.Length - index);
                                result = result.Replace("\r", "");
                            }

                            // For example, "STR;ABC;x" splits into three fields and adds "ABC",
                            // while "STR;ABC" has only two fields and is skipped.
                            var lines = result.Split('\n');
                            foreach (var line in lines)
                            {
                                var items = line.Split(';');
                                if (items.Length > 2 && items[0] == "STR")
                                {
                                    MountPoint mountPoint = new MountPoint(items[1]);
                                    mountPointList.Add(mountPoint);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Failed To Retreive Mount Points", "The server or port provided may be incorrect.", "Dismiss");
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
                });
            }
            // The sort uses ordinal-agnostic CompareTo on Name, so the list order follows the
            // current culture's string comparison.
            mountPointList.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));

            return mountPointList;
        }

        public event Action<MountPoint> PageDisapearing;
        public MountPoint SelectedItem { get; set; }
        /// <summary>
        /// Subscribers get the item chosen in OnItemSelected, or null when the popup was cancelled.
        /// Every handler is then removed, so each subscription fires at most once.
        /// </summary>
        protected override void OnDisappearing()
        {
            PageDisapearing?.Invoke(SelectedItem);
            if (PageDisapearing != null)
            {
                foreach (Delegate d in PageDisapearing.GetInvocationList())
                {
                    PageDisapearing -= (d as Action<MountPoint>);
                }
            }

            base.OnDisappearing();
        }

        private async void OnItemSelected(MountPoint mountPoint)
        {
            SelectedItem = mountPoint;
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// Returns the first offset where pattern occurs in input, or -1. For a 10-byte input and a
        /// 4-byte pattern, sLen is 7, so start offsets 0 through 6 are tried.
        /// </summary>
        private static int BinaryMatch(byte[] input, byte[] pattern)
        {
            int sLen = input.Length - pattern.Length + 1;
            for (int i = 0; i < sLen; ++i)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length; ++j)
                {
                    if (input[i + j] != pattern[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Cancelling pops the popup without setting SelectedItem, so PageDisapearing receives
        /// null.
        /// </summary>
        void OnCancel(object sender, System.EventArgs e)
        {
            CloseAllPopup();
        }

        private async void CloseAllPopup()
        {
            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync();
        }
    }
}
