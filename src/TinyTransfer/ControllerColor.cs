namespace TinyTransfer
{
    /// <summary>
    /// One LED's colour. A struct, so a new array of them can be filled channel by channel.
    /// </summary>
    struct ControllerColor
    {
        public byte R;
        public byte G;
        public byte B;

        public ControllerColor(byte InRed, byte InGreen, byte InBlue)
        {
            R = InRed;
            G = InGreen;
            B = InBlue;
        }

        public byte GetColorValue()
        {
            // A 256-colour palette byte, RRRGGGBB: the top bits of each channel.
            return (byte)((R & 0xE0) | ((G & 0xE0) >> 3) | (B >> 6));
        }
    }
}
