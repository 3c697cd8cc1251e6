// Stand-in for the access-controller library whose namespace src/Module1.cs names; the maker's
// library can't be had. It keeps only what the module calls. A controller is not rebuilt: any UDP
// sender is one, and each datagram "SERIAL REASON DOOR CARD" from a watched controller's address,
// on its port, is one record. Anything else is dropped.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WG3000_COMM.Core
{
    public class wgMjController
    {
        public wgMjController(uint serialNumber, string ipAddress, int port)
        {
            SerialNumber = serialNumber;
            IPAddress = ipAddress;
            Port = port;
        }

        public uint SerialNumber { get; }
        public string IPAddress { get; }
        public int Port { get; }
    }

    public class wgSwipeRecord
    {
        public uint SerialNumber;
        public int Reason;
        public int Door;
        public uint CardNumber;
    }

    public class wgWatchingService
    {
        private readonly List<UdpClient> listeners = new List<UdpClient>();

        public event Action<wgSwipeRecord> RecordReceived;

        /// <summary>
        /// Listens on each controller's UDP port; false, with nothing left open, when an address is
        /// not an IP address or a port can't be bound.
        /// </summary>
        public bool StartWatch(List<wgMjController> controllers)
        {
            try
            {
                // Each controller's address is parsed once here, not again for every datagram.
                List<Tuple<wgMjController, IPAddress>> watched = controllers.ConvertAll(c => Tuple.Create(c, System.Net.IPAddress.Parse(c.IPAddress)));
                foreach (wgMjController controller in controllers)
                {
                    if (listeners.Exists(l => ((IPEndPoint)l.Client.LocalEndPoint).Port == controller.Port))
                    {
                        continue;
                    }
                    // Mono shares a UDP port between sockets unless told otherwise.
                    UdpClient listener = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
                    listeners.Add(listener);
                    listener.Client.Bind(new IPEndPoint(System.Net.IPAddress.Any, controller.Port));
                    new Thread(() => Listen(listener, controller.Port, watched)) { IsBackground = true }.Start();
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is SocketException || e is ArgumentException)
            {
                StopWatch();
                return false;
            }
        }

        public void StopWatch()
        {
            foreach (UdpClient listener in listeners)
            {
                listener.Close();
            }
            listeners.Clear();
        }

        private void Listen(UdpClient listener, int port, List<Tuple<wgMjController, IPAddress>> watched)
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    string[] fields = Encoding.ASCII.GetString(listener.Receive(ref sender)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    wgSwipeRecord record = new wgSwipeRecord();
                    if (fields.Length == 4 && uint.TryParse(fields[0], out record.SerialNumber) && int.TryParse(fields[1], out record.Reason)
                        && int.TryParse(fields[2], out record.Door) && uint.TryParse(fields[3], out record.CardNumber)
                        && watched.Exists(w => w.Item1.SerialNumber == record.SerialNumber && w.Item1.Port == port && w.Item2.Equals(sender.Address)))
                    {
                        RecordReceived?.Invoke(record);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // StopWatch closed the listener.
            }
        }
    }
}
