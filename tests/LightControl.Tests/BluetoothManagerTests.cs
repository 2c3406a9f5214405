/*
 * Each test builds a fresh Hc06Panel on loopback, lists it as HC-06 in BLUETOOTH_PAIRED and drives
 * a fresh BluetoothManager with frames from Controller, then checks the LEDs the panel decoded.
 * Helpers block for up to five seconds on the connected and gotReply events or the panel's Frames
 * semaphore instead of sleeping, and Dispose closes the panel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GadgetBluetooth;
using TinyTransfer;
using Xunit;

// One class, as every test sets the one BLUETOOTH_PAIRED setting.
public class BluetoothManagerTests : IDisposable
{
    Hc06Panel panel = new Hc06Panel();
    BluetoothManager manager = new BluetoothManager();
    Controller controller = new Controller(64);
    ManualResetEventSlim connected = new ManualResetEventSlim();
    byte[] reply;
    ManualResetEventSlim gotReply = new ManualResetEventSlim();

    public BluetoothManagerTests()
    {
        // Joined as MainPage joins them: a read is armed on connecting and re-armed on each message.
        manager.GotConnectionNotification += connected.Set;
        manager.GotConnectionNotification += manager.ReadRequest;
        manager.GotMessageNotification += delegate(byte[] message)
        {
            reply = message;
            gotReply.Set();
            manager.ReadRequest();
        };
        // FindAllPeersAsync reads this on each call, so it must be set before Initialise; only the
        // name HC-06 is listed.
        Environment.SetEnvironmentVariable("BLUETOOTH_PAIRED", "HC-06=" + panel.Address);
    }

    public void Dispose()
    {
        panel.Close();
    }

    void Initialise(string deviceName)
    {
        // xunit waits for every async void begun under its context, and the page's armed read
        // never ends; the page's dispatcher waits for none.
        SynchronizationContext.SetSynchronizationContext(null);
        manager.Initialise(deviceName);
    }

    void Connect()
    {
        Initialise("HC-06");
        Assert.True(connected.Wait(5000));
    }

    void Send(byte[] frame)
    {
        manager.SendBytes(frame);
        // Frames is released for every frame taken, even one with a bad checksum, so this proves
        // arrival and the LED checks prove content.
        Assert.True(panel.Frames.Wait(5000));
    }

    [Fact]
    public void ConnectsAndFillsThePanel()
    {
        Connect();
        Assert.Equal(BluetoothManager.ManagerStatus.GotConnection, manager.Status);
        Assert.Equal("HC-06", manager.DisplayName);

        // 254 and 255 force the escapes 254 1 and 254 2, which the panel must undo.
        ControllerColor c = new ControllerColor(254, 255, 7);
        Send(controller.FillColor(c));
        Assert.All(panel.Leds, led => Assert.Equal(c, led));
    }

    [Fact]
    public void RandomPatternSetsEachLedToItsPaletteColour()
    {
        Connect();
        ControllerColor[] sent = controller.RandomColours(255);
        Send(controller.Set256Color(0, sent));

        for (int i = 0; i < 64; i++)
            Assert.Equal(new ControllerColor((byte)(sent[i].R & 0xE0), (byte)(sent[i].G & 0xE0), (byte)(sent[i].B & 0xC0)), panel.Leds[i]);
    }

    [Fact]
    public void ReadAndFillInOneTickBothArriveInOrder()
    {
        Connect();
        Send(controller.FillColor(new ControllerColor(10, 20, 30)));

        // The fill below is queued behind this read, and the panel answers command 3 with LED 0
        // before it takes the fill, so the reply still holds 10, 20, 30.
        manager.SendBytes(controller.ReadSensors());
        ControllerColor c2 = new ControllerColor(40, 50, 60);
        Send(controller.FillColor(c2));
        // Send waited for one release; this waits for the second frame.
        Assert.True(panel.Frames.Wait(5000));

        Assert.True(gotReply.Wait(5000));
        Assert.Equal(new byte[] { 10, 20, 30 }, reply);
        Assert.All(panel.Leds, led => Assert.Equal(c2, led));
    }

    [Fact]
    public void NameNotPairedIsReportedAndLeavesIdle()
    {
        List<string> diagnostics = new List<string>();
        ManualResetEventSlim failed = new ManualResetEventSlim();
        manager.DiagnosticsChangedNotification += delegate(string message)
        {
            diagnostics.Add(message);
            // Failed sets Idle before raising, which tells the failure apart from a message raised
            // while Connecting.
            if (manager.Status == BluetoothManager.ManagerStatus.Idle)
                failed.Set();
        };

        Initialise("HC-05");

        Assert.True(failed.Wait(5000));
        Assert.Contains(diagnostics, message => message.Contains("HC-05"));
        Assert.False(connected.IsSet);
    }

    [Fact]
    public void PanelDroppingTheLinkIsReportedAndLeavesIdle()
    {
        ManualResetEventSlim lost = new ManualResetEventSlim();
        manager.LostConnectionNotification += lost.Set;
        Connect();

        // Closing the link makes the read armed on connecting end with no bytes or an error, and
        // either way calls LinkLost.
        panel.Close();

        Assert.True(lost.Wait(5000));
        Assert.Equal(BluetoothManager.ManagerStatus.Idle, manager.Status);
    }
}
