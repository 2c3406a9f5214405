/*
 * Drives an LED panel over a Bluetooth link to the device named in bluetoothDevice. A 200 ms timer
 * sends a queued sensor request, then a fill frame whenever the three colour sliders change, or,
 * while the random tick is on, a random colour frame every fifth unchanged tick. Byte frames come
 * from Controller. Link events come back through BluetoothManager callbacks, and each handler
 * marshals its status text onto the UI thread.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using GadgetBluetooth;
using TinyTransfer;

namespace LightControl
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Platform specific things
        BluetoothManager myBluetooth;
        /// <summary>
        /// Device name passed to Initialise when Connect is pressed.
        /// </summary>
        string bluetoothDevice = "HC-06";
        Controller messageController;
        /// <summary>
        /// LED count for every Controller frame; it is written as a single byte, so only values up
        /// to 255 fit.
        /// </summary>
        int panelSize = 64;
        ProgressIndicator prog;
        /// <summary>
        /// Single-slot outbox filled by ReadButton_Click and emptied by the next connected tick;
        /// null means nothing is waiting.
        /// </summary>
        byte[] messageToSend = null;

        /// <summary>
        /// Last colour sent; starting at -1 makes the first connected tick send the slider colour
        /// whenever the sliders read non-negative values.
        /// </summary>
        int oldBlue = -1; int oldRed = -1; int oldGreen = -1;

        /// <summary>
        /// Set for the duration of a tick's sends so a tick that finds it set returns at once.
        /// </summary>
        bool busy = false;
        int tickCount = 0;
        /// <summary>
        /// Toggled by RandomButton_Click; tickCount counts unchanged ticks toward the next random
        /// frame.
        /// </summary>
        bool randomTick = false;

        public MainPage()
        {
            InitializeComponent();

            // Bluetooth
            myBluetooth = new BluetoothManager();
            // Each handler touches controls only through Dispatcher.BeginInvoke, so it works
            // whichever thread BluetoothManager raises it on.
            myBluetooth.GotConnectionNotification += bluetoothConnected;
            myBluetooth.LostConnectionNotification += bluetoothDisconnected;
            myBluetooth.GotMessageNotification += bluetoothBytesReceived;
            myBluetooth.SentMessageNotification += bluetoothSentMessage;
            myBluetooth.DiagnosticsChangedNotification += statusStringReceived;

            messageController = new Controller(panelSize);

            // Progress indicater
            prog = new ProgressIndicator();
            prog.IsVisible = false;
            prog.IsIndeterminate = true;

            // Control
            DispatcherTimer t = new DispatcherTimer();
            // A 200 ms period combined with the five-tick count below sends random frames about
            // once a second.
            t.Interval = new TimeSpan(0, 0, 0, 0, 200);
            t.Tick += t_Tick;
            t.Start();
        }
        /// <summary>
        /// Does nothing until connected, then sends at most one queued request and one colour frame
        /// per tick, the queued request first.
        /// </summary>
        private void t_Tick(object sender, EventArgs e)
        {
            // Ensure connection
            if (myBluetooth.Status != BluetoothManager.ManagerStatus.GotConnection)
                return;
            if (busy)
                return;
            busy = true;

            if (messageToSend != null)
            {
                myBluetooth.SendBytes(messageToSend);
                messageToSend = null;
            }

            int thisBlue = (int)BlueSlider.Value;
            int thisRed = (int)RedSlider.Value;
            int thisGreen = (int)GreenSlider.Value;

            // A change in any channel sends one fill frame; e.g. moving red from 10 to 11 sends 64
            // copies of the new colour, while still sliders send nothing.
            if ((thisRed != oldRed) || (thisGreen != oldGreen) || (thisBlue != oldBlue))
            {
                // The byte casts keep only the low eight bits of each slider value.
                ControllerColor sliderColour = new ControllerColor((byte)thisRed, (byte)thisGreen, (byte)thisBlue);
                myBluetooth.SendBytes(messageController.FillColor(sliderColour));

                oldRed = thisRed; oldGreen = thisGreen; oldBlue = thisBlue;
            }
            else
            {
                // Only ticks where the sliders did not change are counted, so moving a slider
                // delays the next random frame.
                if (randomTick)
                {
                    tickCount++;
                    // Every fifth counted tick sends panelSize random colours, each channel 0-254,
                    // starting at LED 0.
                    if (tickCount == 5)
                    {
                        tickCount = 0;
                        myBluetooth.SendBytes(messageController.Set256Color(0, messageController.RandomColours(255)));
                    }
                }
            }

            busy = false;
        }

        void gotMessage(string message)
        {
            // Update UI thread telling us we have got a message
            Dispatcher.BeginInvoke(() => responseTextBlock.Text = "R:" + message);
        }
        // Bluetooth events
        private void bluetoothConnected()
        {
            Dispatcher.BeginInvoke(() => {
                statusTextBlock.Text = "Bluetooth connected " + myBluetooth.DisplayName;
                prog.IsVisible = false;
            });

            // Requests the first read once connected; bluetoothBytesReceived requests each later
            // one.
            myBluetooth.ReadRequest();
        }
        private void bluetoothDisconnected()
        {
            Dispatcher.BeginInvoke(() => statusTextBlock.Text = "Bluetooth disconnected");
        }
        private void bluetoothBytesReceived(byte[] message)
        {
            // Shows received bytes as space-separated decimals, e.g. bytes 255 3 7 become "Got:
            // 255 3 7 ".
            StringBuilder messageString = new StringBuilder();
            foreach (byte b in message)
            {
                messageString.Append(b.ToString());
                messageString.Append(" ");
            }
            Dispatcher.BeginInvoke(() => statusTextBlock.Text = "Got: " + messageString.ToString());
            // Asks for the next message so reading continues after this one.
            myBluetooth.ReadRequest();
        }
        private void statusStringReceived(string message)
        {
            Dispatcher.BeginInvoke(() => statusTextBlock.Text = message);
        }
        private void bluetoothSentMessage()
        {
            Dispatcher.BeginInvoke(() => sendStatusTextBlock.Text = "sent");
        }

        // Buttons
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts only while idle, so taps while connecting or connected do nothing.
            if (myBluetooth.Status == BluetoothManager.ManagerStatus.Idle)
            {
                prog.Text = "Connecting";
                prog.IsVisible = true;
                SystemTray.SetProgressIndicator(this, prog);
                // The progress indicator stays visible until bluetoothConnected hides it.
                myBluetooth.Initialise(bluetoothDevice);
            }
        }

        private void RandomButton_Click(object sender, RoutedEventArgs e)
        {
            if (randomTick)
            {
                randomTick = false;
                RandomButton.Content = "Start Tick";
            }
            else
            {
                randomTick = true;
                RandomButton.Content = "Stop Tick";
            }
        }
        private void ReadButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one request can wait; further taps before the next tick are ignored.
            if (messageToSend == null)
                messageToSend = messageController.ReadSensors();
        }
    }
}
