// Stand-in for the Windows Phone 8 Runtime members that BluetoothManager calls, so that it builds
// and runs here: paired devices come from the BLUETOOTH_PAIRED setting (name=host:port, several
// separated by ';') and a StreamSocket is a TCP connection to that address. Async members return
// Task, so that await reads as it does on the phone. The phone build uses the real API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Networking
{
    public class HostName
    {
        public string RawName;

        public HostName(string InHostName)
        {
            RawName = InHostName;
        }
    }
}

namespace Windows.Networking.Proximity
{
    public class PeerInformation
    {
        public string DisplayName;
        public HostName HostName;
    }

    public static class PeerFinder
    {
        public static IDictionary<string, string> AlternateIdentities = new Dictionary<string, string>();

        public static Task<IReadOnlyList<PeerInformation>> FindAllPeersAsync()
        {
            List<PeerInformation> peers = new List<PeerInformation>();
            string paired = Environment.GetEnvironmentVariable("BLUETOOTH_PAIRED");
            // Without the paired identity the phone looks for phones running this app: none here.
            if (AlternateIdentities.ContainsKey("Bluetooth:Paired") && paired != null)
            {
                foreach (string device in paired.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] nameAddress = device.Split('=');
                    peers.Add(new PeerInformation { DisplayName = nameAddress[0], HostName = new HostName(nameAddress[1]) });
                }
            }
            return Task.FromResult<IReadOnlyList<PeerInformation>>(peers);
        }
    }
}

namespace Windows.Networking.Sockets
{
    public class StreamSocket : IDisposable
    {
        TcpClient client = new TcpClient();

        public Stream InputStream { get { return client.GetStream(); } }
        public Stream OutputStream { get { return client.GetStream(); } }

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            // The paired address stands for the device; the RFCOMM channel has no TCP counterpart.
            string[] hostPort = remoteHostName.RawName.Split(':');
            return client.ConnectAsync(hostPort[0], int.Parse(hostPort[1]));
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None, Partial }

    public class DataWriter
    {
        Stream stream;
        MemoryStream buffer = new MemoryStream();
        int storing;

        public DataWriter(Stream InOutputStream)
        {
            stream = InOutputStream;
        }

        public void WriteBytes(byte[] value)
        {
            buffer.Write(value, 0, value.Length);
        }

        public async Task<uint> StoreAsync()
        {
            if (Interlocked.Exchange(ref storing, 1) == 1)
                throw new InvalidOperationException("A store is already outstanding");
            try
            {
                // As on the phone, the store completes later, never within the call.
                await Task.Yield();
                byte[] bytes = buffer.ToArray();
                buffer.SetLength(0);
                await stream.WriteAsync(bytes, 0, bytes.Length);
                return (uint)bytes.Length;
            }
            finally
            {
                storing = 0;
            }
        }
    }

    public class DataReader
    {
        Stream stream;
        List<byte> loaded = new List<byte>();
        int loading;

        public DataReader(Stream InInputStream)
        {
            stream = InInputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        public async Task<uint> LoadAsync(uint count)
        {
            if (Interlocked.Exchange(ref loading, 1) == 1)
                throw new InvalidOperationException("A load is already outstanding");
            try
            {
                // Completes with whatever arrives, as Partial does: the only option set.
                byte[] bytes = new byte[count];
                int got = await stream.ReadAsync(bytes, 0, bytes.Length);
                loaded.AddRange(new ArraySegment<byte>(bytes, 0, got));
                return (uint)got;
            }
            finally
            {
                loading = 0;
            }
        }

        public void ReadBytes(byte[] value)
        {
            loaded.CopyTo(0, value, 0, value.Length);
            loaded.RemoveRange(0, value.Length);
        }
    }
}
