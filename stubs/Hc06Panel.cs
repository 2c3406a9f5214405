// Stand-in for the HC-06 serial module and the 64-LED panel behind it: listens on 127.0.0.1 on a
// free port, takes one connection and decodes frames as TinyTransfer builds them. Command 3 is
// answered with the first LED's colour, as a colour sensor over the panel would read it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TinyTransfer;

class Hc06Panel
{
    public ControllerColor[] Leds = new ControllerColor[64];
    // Released once for every frame taken, valid or not.
    public SemaphoreSlim Frames = new SemaphoreSlim(0);

    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    TcpClient link;
    NetworkStream stream;

    public Hc06Panel()
    {
        listener.Start();
        new Thread(Run) { IsBackground = true }.Start();
    }

    public string Address
    {
        get { return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public void Close()
    {
        listener.Stop();
        if (link != null)
            link.Close();
    }

    void Run()
    {
        try
        {
            link = listener.AcceptTcpClient();
            stream = link.GetStream();
            while (true)
            {
                if (ReadRaw() == 255)
                    Frame();
            }
        }
        catch (Exception)
        {
            // The link was dropped or closed.
        }
    }

    void Frame()
    {
        int sum = 0;
        int command = ReadPayload(ref sum);
        int count = 0;
        int start = 0;
        if (command != 3)
        {
            count = ReadPayload(ref sum);
            start = ReadPayload(ref sum);
        }
        ControllerColor[] colours = new ControllerColor[count];
        for (int i = 0; i < count; i++)
        {
            if (command == 1)
            {
                colours[i] = new ControllerColor(ReadPayload(ref sum), ReadPayload(ref sum), ReadPayload(ref sum));
            }
            else
            {
                // RRRGGGBB, each channel's bits put back at its top.
                byte v = ReadPayload(ref sum);
                colours[i] = new ControllerColor((byte)(v & 0xE0), (byte)((v << 3) & 0xE0), (byte)(v << 6));
            }
        }
        if (ReadRaw() == sum % 256)
        {
            if (command == 3)
                stream.Write(new byte[] { Leds[0].R, Leds[0].G, Leds[0].B }, 0, 3);
            else
                Array.Copy(colours, 0, Leds, start, count);
        }
        Frames.Release();
    }

    byte ReadPayload(ref int sum)
    {
        int b = ReadRaw();
        // 254 1 stands for 254 and 254 2 for 255.
        if (b == 254)
            b = 253 + ReadRaw();
        sum += b;
        return (byte)b;
    }

    int ReadRaw()
    {
        int b = stream.ReadByte();
        if (b < 0)
            throw new System.IO.EndOfStreamException();
        return b;
    }
}
