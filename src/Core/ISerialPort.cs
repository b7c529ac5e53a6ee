namespace ModbusLink.Core;

/// <summary>
/// 串口连接接口，主站与从站通过它收发数据
/// </summary>
public interface ISerialPort : IDisposable
{
    /// <summary>
    /// 获取端口是否已打开
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// 获取或设置读取超时值(毫秒)
    /// </summary>
    int ReadTimeout { get; set; }

    /// <summary>
    /// 获取或设置写入超时值(毫秒)
    /// </summary>
    int WriteTimeout { get; set; }

    /// <summary>
    /// 获取接收缓存中的字节数
    /// </summary>
    int BytesToRead { get; }

    /// <summary>
    /// 打开端口
    /// </summary>
    void Open();

    /// <summary>
    /// 关闭端口
    /// </summary>
    void Close();

    /// <summary>
    /// 清除接收缓存中的内容
    /// </summary>
    void DiscardInBuffer();

    /// <summary>
    /// 写入串口数据
    /// </summary>
    void Write(byte[] buffer, int offset, int count);

    /// <summary>
    /// 同步读取串口数据
    /// </summary>
    int Read(byte[] buffer, int offset, int count);

    /// <summary>
    /// 异步读取串口数据
    /// </summary>
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
}
