/*
 * Checks Controller's frames byte for byte: a 255 start, the command, then count and start except
 * for command 3, the payload with 254 and 255 sent as 254 1 and 254 2, and a checksum of the
 * unescaped bytes after the start, modulo 256.
 */
using System.Collections.Generic;
using TinyTransfer;
using Xunit;

public class ControllerTests
{
    Controller controller = new Controller(64);

    [Fact]
    public void FillColorEscapes254And255AndSumsTheUnescapedBytes()
    {
        List<byte> expected = new List<byte> { 255, 1, 64, 0 };
        for (int i = 0; i < 64; i++)
            expected.AddRange(new byte[] { 254, 1, 254, 2, 10 });
        // Here 1 + 64 + 0 + 64 × 519 = 33281, which leaves 1.
        expected.Add((byte)((1 + 64 + 64 * (254 + 255 + 10)) % 256));

        Assert.Equal(expected.ToArray(), controller.FillColor(new ControllerColor(254, 255, 10)));
    }

    [Fact]
    public void Set256ColorSendsOnePaletteBytePerColour()
    {
        ControllerColor[] colours = { new ControllerColor(255, 255, 255), new ControllerColor(255, 0, 0), new ControllerColor(0, 0, 255) };

        // White packs to 255 and is escaped; red is 224 and blue 3; the sum 487 leaves 231.
        Assert.Equal(new byte[] { 255, 2, 3, 0, 254, 2, 224, 3, (byte)((2 + 3 + 255 + 224 + 3) % 256) }, controller.Set256Color(0, colours));
    }

    [Fact]
    public void SetFullColorTakesCountAndStartFromItsArguments()
    {
        ControllerColor[] colours = { new ControllerColor(1, 2, 3), new ControllerColor(4, 5, 6) };

        Assert.Equal(new byte[] { 255, 1, 2, 7, 1, 2, 3, 4, 5, 6, 31 }, controller.SetFullColor(7, colours));
    }

    [Fact]
    public void ReadSensorsIsCommandThreeAlone()
    {
        // With no count or start, the checksum is the command alone.
        Assert.Equal(new byte[] { 255, 3, 3 }, controller.ReadSensors());
    }

    [Fact]
    public void RandomColoursGivesOnePerLedOrTheNumberAskedBelowMax()
    {
        Assert.Equal(64, controller.RandomColours(255).Length);

        ControllerColor[] colours = controller.RandomColours(100, 4);
        Assert.Equal(100, colours.Length);
        foreach (ControllerColor c in colours)
            Assert.True(c.R < 4 && c.G < 4 && c.B < 4);
    }
}
