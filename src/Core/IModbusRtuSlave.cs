namespace ModbusLink.Core;

/// <summary>
/// Modbus RTU 从站接口
/// </summary>
public interface IModbusRtuSlave : IDisposable
{
    /// <summary>
    /// 获取从站服务是否正在运行
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// 获取从站设备地址
    /// </summary>
    byte DeviceAddress { get; }

    /// <summary>
    /// 设置从站设备地址
    /// </summary>
    IModbusRtuSlave SetDeviceAddress(byte deviceAddress);

    /// <summary>
    /// 设置从站数据存储
    /// </summary>
    IModbusRtuSlave SetSlaveDataStore(IModbusSlaveDataStore dataStore);

    /// <summary>
    /// 启动从站服务
    /// </summary>
    Task<ModbusResponse> Start();

    /// <summary>
    /// 停止从站服务
    /// </summary>
    Task<ModbusResponse> Stop();

    /// <summary>
    /// 处理一个完整的请求帧，返回应答帧
    /// </summary>
    Task<byte[]?> ProcessRequest(byte[] request);
}
