using ModbusLink.Core;
using RJCP.IO.Ports;

namespace ModbusLink.SerialPort;

/// <summary>
/// RJCP.IO.Ports.SerialPortStream 包装类，实现 ISerialPort 接口
/// </summary>
public class SerialPortConnection : ISerialPort
{
    private readonly SerialPortStream _serialPortStream;

    private bool _disposed;

    /// <summary>
    /// 获取原始的 RJCP.IO.Ports.SerialPortStream 实例
    /// </summary>
    public SerialPortStream SerialPortStream => _serialPortStream;

    /// <summary>
    /// 获取端口是否已打开
    /// </summary>
    public bool IsOpen => _serialPortStream?.IsOpen ?? false;

    /// <summary>
    /// 获取或设置读取超时值(毫秒)
    /// </summary>
    public int ReadTimeout
    {
        get => _serialPortStream.ReadTimeout;
        set => _serialPortStream.ReadTimeout = value;
    }

    /// <summary>
    /// 获取或设置写入超时值(毫秒)
    /// </summary>
    public int WriteTimeout
    {
        get => _serialPortStream.WriteTimeout;
        set => _serialPortStream.WriteTimeout = value;
    }

    /// <summary>
    /// 获取接收缓存中的字节数
    /// </summary>
    public int BytesToRead => _serialPortStream.BytesToRead;

    /// <summary>
    /// 初始化 SerialPortConnection 类的新实例
    /// </summary>
    /// <param name="portName">端口名称（例如: COM1, COM2）</param>
    /// <param name="baudRate">波特率</param>
    /// <param name="dataBits">数据位</param>
    /// <param name="parity">校验模式</param>
    /// <param name="stopBits">停止位</param>
    public SerialPortConnection(string portName, int baudRate, int dataBits = 8, Parity parity = Parity.None, StopBits stopBits = StopBits.One)
    {
        // Whitespace-only names are rejected with ArgumentNullException as well, not only null.
        if (string.IsNullOrWhiteSpace(portName))
            throw new ArgumentNullException(nameof(portName), "串口名称不能为空");

        // Reads and writes time out after 1000 ms when built from a port name. The other
        // constructor keeps whatever timeouts the passed stream already has.
        _serialPortStream = new SerialPortStream(portName, baudRate, dataBits, parity, stopBits)
        {
            ReadTimeout = 1000,
            WriteTimeout = 1000
        };
    }

    /// <summary>
    /// 初始化 SerialPortConnection 类的新实例
    /// </summary>
    /// <param name="serialPortStream">已锁定端口的 SerialPortStream 对象实例</param>
    public SerialPortConnection(SerialPortStream serialPortStream)
    {
        // The passed stream is owned from here on. Dispose closes and disposes it.
        _serialPortStream = serialPortStream ?? throw new ArgumentNullException(nameof(serialPortStream), "串口流对象不能为空");
    }

    /// <summary>
    /// 打开端口
    /// </summary>
    public void Open()
    {
        _serialPortStream.Open();
    }

    /// <summary>
    /// 关闭端口
    /// </summary>
    public void Close()
    {
        _serialPortStream.Close();
    }

    /// <summary>
    /// 清除接收缓存中的内容
    /// </summary>
    public void DiscardInBuffer()
    {
        _serialPortStream.DiscardInBuffer();
    }

    /// <summary>
    /// 写入串口数据
    /// </summary>
    /// <param name="buffer">包含要写入的数据的字节数组</param>
    /// <param name="offset">buffer 中从零开始并且从其开始将读取字节的偏移量</param>
    /// <param name="count">要写入的字节数</param>
    public void Write(byte[] buffer, int offset, int count)
    {
        _serialPortStream.Write(buffer, offset, count);
    }

    /// <summary>
    /// 同步读取串口数据
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        return _serialPortStream.Read(buffer, offset, count);
    }

    /// <summary>
    /// 异步读取串口数据
    /// </summary>
    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return _serialPortStream.ReadAsync(buffer, offset, count, cancellationToken);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                try
                {
                    // The port is closed before disposal. Any error in either step is ignored, so
                    // Dispose never throws and still sets the flag.
                    if (_serialPortStream?.IsOpen ?? false)
                    {
                        _serialPortStream.Close();
                    }
                    _serialPortStream?.Dispose();
                }
                catch
                {
                }
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// 析构函数
    /// </summary>
    ~SerialPortConnection()
    {
        // From the finalizer, the stream is left alone. It may already have been finalized.
        Dispose(false);
    }
}
