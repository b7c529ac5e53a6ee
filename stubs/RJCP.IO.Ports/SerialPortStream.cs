// Stand-in for the outside library RJCP.IO.Ports, which no registry here serves. It holds only what
// SerialPortConnection calls and hands each call on to System.IO.Ports.SerialPort.
namespace RJCP.IO.Ports;

/// <summary>
/// 校验模式
/// </summary>
public enum Parity
{
    None,
    Odd,
    Even,
    Mark,
    Space
}

/// <summary>
/// 停止位
/// </summary>
public enum StopBits
{
    One,
    One5,
    Two
}

/// <summary>
/// 串口流，交由 System.IO.Ports.SerialPort 完成读写
/// </summary>
public class SerialPortStream : IDisposable
{
    private readonly System.IO.Ports.SerialPort _port;

    public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
    {
        _port = new System.IO.Ports.SerialPort(port, baud, (System.IO.Ports.Parity)parity, data, stopbits switch
        {
            StopBits.One5 => System.IO.Ports.StopBits.OnePointFive,
            StopBits.Two => System.IO.Ports.StopBits.Two,
            _ => System.IO.Ports.StopBits.One
        });
    }

    public bool IsOpen => _port.IsOpen;

    public int ReadTimeout
    {
        get => _port.ReadTimeout;
        set => _port.ReadTimeout = value;
    }

    public int WriteTimeout
    {
        get => _port.WriteTimeout;
        set => _port.WriteTimeout = value;
    }

    public int BytesToRead => _port.BytesToRead;

    public void Open() => _port.Open();

    public void Close() => _port.Close();

    public void DiscardInBuffer() => _port.DiscardInBuffer();

    public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

    public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);

    // The base stream's ReadAsync ends at once when the token is cancelled.
    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        _port.BaseStream.ReadAsync(buffer, offset, count, cancellationToken);

    public void Dispose() => _port.Dispose();
}
