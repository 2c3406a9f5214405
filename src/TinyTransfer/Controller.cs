/*
 * Builds command frames for an LED panel as byte arrays. Each method writes a command number and,
 * for colour commands, a count byte, a start position and the colour data into a fresh
 * WriteBuffer, whose Result adds framing and a checksum. Command 1 carries three bytes per LED,
 * command 2 one GetColorValue result per colour, and command 3 has no payload. The RandomColours
 * overloads make colour arrays to feed these commands.
 */
using System;

namespace TinyTransfer
{
    class Controller
    {
        /// <summary>
        /// Static, so every instance and both overloads draw from one random sequence.
        /// </summary>
        static Random rand = new Random();

        int noOfLeds;

        public Controller(int InNoOfLeds)
        {
            noOfLeds = InNoOfLeds;
        }

        /// <summary>
        /// Returns one colour per LED, each channel from rand.Next(maxBright), i.e. 0 to
        /// maxBright-1; 255 gives 0-254.
        /// </summary>
        public ControllerColor[] RandomColours(int maxBright)
        {
            ControllerColor[] a = new ControllerColor[noOfLeds];

            for (int i = 0; i < a.Length; i++)
            {
                a[i].R = (byte)(rand.Next(maxBright));
                a[i].G = (byte)(rand.Next(maxBright));
                a[i].B = (byte)(rand.Next(maxBright));
            }

            return a;
        }
        /// <summary>
        /// Same as above but makes number colours instead of noOfLeds.
        /// </summary>
        public ControllerColor[] RandomColours(int number, int maxBright)
        {
            ControllerColor[] a = new ControllerColor[number];

            for (int i = 0; i < a.Length; i++)
            {
                a[i].R = (byte)(rand.Next(maxBright));
                a[i].G = (byte)(rand.Next(maxBright));
                a[i].B = (byte)(rand.Next(maxBright));
            }

            return a;
        }

        /// <summary>
        /// For 64 LEDs and colour (10,20,30) the unescaped bytes are 1,64,0 then 10,20,30
        /// sixty-four times, and the checksum is (1+64+0+64*60) mod 256 = 65.
        /// </summary>
        public byte[] FillColor(ControllerColor c)
        {
            WriteBuffer b = new WriteBuffer();
            b.Write(1);

            b.Write((byte)noOfLeds);
            b.Write(0);
            for (int i = 0; i < noOfLeds; i++)
            {
                b.Write(c.R);
                b.Write(c.G);
                b.Write(c.B);
            }
            return b.Result();
        }

        /// <summary>
        /// Count is written as one byte, so only arrays of up to 255 colours fit.
        /// </summary>
        public byte[] SetFullColor(byte startpos, ControllerColor[] colourArray)
        {
            WriteBuffer b = new WriteBuffer();
            b.Write(1);

            b.Write((byte)colourArray.Length);

            b.Write(startpos);
            foreach (ControllerColor c in colourArray)
            {
                b.Write(c.R);
                b.Write(c.G);
                b.Write(c.B);
            }
            return b.Result();
        }

        /// <summary>
        /// Same header as SetFullColor but command 2 and one value per colour.
        /// </summary>
        public byte[] Set256Color(byte startpos, ControllerColor[] colourArray)
        {
            WriteBuffer b = new WriteBuffer();
            b.Write(2);

            b.Write((byte)colourArray.Length);

            b.Write(startpos);
            foreach (ControllerColor c in colourArray)
            {
                b.Write(c.GetColorValue());
            }
            return b.Result();
        }
        /// <summary>
        /// Produces the frame 255, 3, 3: start byte, command and checksum.
        /// </summary>
        public byte[] ReadSensors()
        {
            WriteBuffer b = new WriteBuffer();
            b.Write(3);
            return b.Result();
        }
    }
}
