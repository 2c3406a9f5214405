using System;
using System.Threading.Tasks;
using Windows.Networking.Proximity;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace GadgetBluetooth
{
    /// <summary>
    /// The serial link to a paired Bluetooth device: connects by name, sends bytes in order, reads
    /// what comes back and tells the page through its events.
    /// </summary>
    public class BluetoothManager
    {
        public enum ManagerStatus { Idle, Connecting, GotConnection }

        public event Action GotConnectionNotification;
        public event Action LostConnectionNotification;
        public event Action<byte[]> GotMessageNotification;
        public event Action SentMessageNotification;
        public event Action<string> DiagnosticsChangedNotification;

        public ManagerStatus Status { get; private set; }
        public string DisplayName { get; private set; }

        // More than any one reply, so a read takes a reply whole.
        const uint readSize = 64;

        StreamSocket socket;
        DataWriter writer;
        DataReader reader;
        Task sending;
        object statusLock = new object();

        public async void Initialise(string deviceName)
        {
            Status = ManagerStatus.Connecting;
            try
            {
                // Lists the devices paired in the phone's settings, not phones running this app.
                PeerFinder.AlternateIdentities["Bluetooth:Paired"] = "";
                PeerInformation device = null;
                foreach (PeerInformation peer in await PeerFinder.FindAllPeersAsync())
                {
                    if (peer.DisplayName == deviceName)
                        device = peer;
                }
                if (device == null)
                {
                    Failed(deviceName + " is not paired");
                    return;
                }

                Raise(DiagnosticsChangedNotification, "Connecting to " + deviceName);
                socket = new StreamSocket();
                // RFCOMM channel 1 is the HC-06's serial port.
                await socket.ConnectAsync(device.HostName, "1");
                writer = new DataWriter(socket.OutputStream);
                reader = new DataReader(socket.InputStream);
                reader.InputStreamOptions = InputStreamOptions.Partial;
                DisplayName = device.DisplayName;
                Status = ManagerStatus.GotConnection;
            }
            catch (Exception ex)
            {
                if (socket != null)
                    socket.Dispose();
                // The phone gives 0x8007048F when Bluetooth is switched off.
                Failed((uint)ex.HResult == 0x8007048F ? "Bluetooth is off" : "Connect failed: " + ex.Message);
                return;
            }
            // Raised once Status is set, as the page asks for a read from its handler.
            Raise(GotConnectionNotification);
        }

        void Failed(string reason)
        {
            Status = ManagerStatus.Idle;
            Raise(DiagnosticsChangedNotification, reason);
        }

        public void SendBytes(byte[] message)
        {
            // Each send waits for the one before, so two sends in one tick reach the device whole,
            // in order, and never with two stores outstanding.
            sending = Send(sending, message);
        }

        async Task Send(Task previous, byte[] message)
        {
            if (previous != null)
                await previous;
            try
            {
                writer.WriteBytes(message);
                await writer.StoreAsync();
            }
            catch (Exception)
            {
                LinkLost();
                return;
            }
            Raise(SentMessageNotification);
        }

        public async void ReadRequest()
        {
            uint count = 0;
            try
            {
                count = await reader.LoadAsync(readSize);
            }
            catch (Exception)
            {
                // A failed read leaves count at 0: the link is lost.
            }
            // No bytes means the device closed the link.
            if (count == 0)
            {
                LinkLost();
                return;
            }
            byte[] message = new byte[count];
            reader.ReadBytes(message);
            Raise(GotMessageNotification, message);
        }

        void LinkLost()
        {
            // The pending read and a failed send can both see the loss; only the first reports it.
            lock (statusLock)
            {
                if (Status != ManagerStatus.GotConnection)
                    return;
                Status = ManagerStatus.Idle;
            }
            socket.Dispose();
            Raise(LostConnectionNotification);
        }

        static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }

        static void Raise<T>(Action<T> handler, T value)
        {
            if (handler != null)
                handler(value);
        }
    }
}
