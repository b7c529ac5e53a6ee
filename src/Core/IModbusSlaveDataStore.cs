namespace ModbusLink.Core;

/// <summary>
/// 从站数据存储接口。越界访问抛出 ArgumentOutOfRangeException，非法数量抛出 ArgumentException
/// </summary>
public interface IModbusSlaveDataStore
{
    /// <summary>
    /// 读取线圈
    /// </summary>
    Task<bool[]> ReadCoils(ushort startAddress, ushort quantity);

    /// <summary>
    /// 读取离散输入
    /// </summary>
    Task<bool[]> ReadDiscreteInputs(ushort startAddress, ushort quantity);

    /// <summary>
    /// 读取保持寄存器
    /// </summary>
    Task<ushort[]> ReadHoldingRegisters(ushort startAddress, ushort quantity);

    /// <summary>
    /// 读取输入寄存器
    /// </summary>
    Task<ushort[]> ReadInputRegisters(ushort startAddress, ushort quantity);

    /// <summary>
    /// 写入单个线圈
    /// </summary>
    Task WriteSingleCoil(ushort address, bool value);

    /// <summary>
    /// 写入单个保持寄存器
    /// </summary>
    Task WriteSingleRegister(ushort address, ushort value);

    /// <summary>
    /// 写入多个线圈
    /// </summary>
    Task WriteMultipleCoils(ushort startAddress, bool[] values);

    /// <summary>
    /// 写入多个保持寄存器
    /// </summary>
    Task WriteMultipleRegisters(ushort startAddress, ushort[] values);
}
