namespace ModbusLink.Core;

/// <summary>
/// Modbus 请求参数
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class ModbusRequest<T>
{
    private int _dataLen;

    /// <summary>
    /// 设备地址，0 为广播
    /// </summary>
    public byte DeviceAdd { get; set; }

    /// <summary>
    /// 起始地址
    /// </summary>
    public ushort StartAdd { get; set; }

    /// <summary>
    /// 数据个数(按值计，不按寄存器计)；写入时为 DataValues 的个数
    /// </summary>
    public int DataLen
    {
        get => DataValues?.Length ?? _dataLen;
        set => _dataLen = value;
    }

    /// <summary>
    /// 要写入的数据
    /// </summary>
    public T[]? DataValues { get; set; }
}
