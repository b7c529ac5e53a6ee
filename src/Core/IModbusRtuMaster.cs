namespace ModbusLink.Core;

/// <summary>
/// Modbus RTU 主站接口
/// </summary>
public interface IModbusRtuMaster
{
    /// <summary>
    /// 读取线圈状态(功能码 01)
    /// </summary>
    Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request);

    /// <summary>
    /// 写入线圈(功能码 05 / 0F)
    /// </summary>
    Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request);

    /// <summary>
    /// 读取保持寄存器(功能码 03)
    /// </summary>
    Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged;

    /// <summary>
    /// 读取输入寄存器(功能码 04)
    /// </summary>
    Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> request) where T : unmanaged;

    /// <summary>
    /// 写入保持寄存器(功能码 06 / 10)
    /// </summary>
    Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged;
}
