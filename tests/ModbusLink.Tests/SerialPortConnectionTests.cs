/*
 * Checks that bytes written on one end of a socat pair arrive unchanged on the other, and that a
 * blank port name is refused.
 */
using ModbusLink.SerialPort;

namespace ModbusLink.Tests;

public class SerialPortConnectionTests
{
    [Fact]
    public void CarriesBytesFromOneEndToTheOther()
    {
        using var pair = new SocatPair();
        using var a = new SerialPortConnection(pair.PortA, 9600);
        using var b = new SerialPortConnection(pair.PortB, 9600);
        a.Open();
        b.Open();

        a.Write(new byte[] { 0x01, 0x02, 0x03 }, 0, 3);
        var received = new byte[3];
        int total = 0;
        // Read may return fewer bytes than asked, so this loops until all three have arrived.
        while (total < 3)
            total += b.Read(received, total, 3 - total);

        Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, received);
    }

    [Fact]
    public void RefusesABlankPortName()
    {
        Assert.Throws<ArgumentNullException>(() => new SerialPortConnection(" ", 9600));
    }
}
