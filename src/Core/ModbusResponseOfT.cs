/*
 * Carries the outcome of one master request: the reply status, the decoded values, and the raw
 * frames sent and received. The only constructor is private, so every result comes from one of the
 * three factories, and IsSuccess is derived from the status alone.
 */
namespace ModbusLink.Core;

/// <summary>
/// 带数据的 Modbus 主站操作结果
/// </summary>
/// <typeparam name="T">数据类型</typeparam>
public class ModbusResponse<T> : ModbusResponse
{
    /// <summary>
    /// 获取应答状态；通讯失败(没有有效应答)时为 null
    /// </summary>
    public ModbusResponseStatus? Status { get; }

    /// <summary>
    /// 获取读取或写入的数据
    /// </summary>
    public T[]? Values { get; }

    /// <summary>
    /// 获取发送的报文
    /// </summary>
    public byte[]? SendBytes { get; }

    /// <summary>
    /// 获取接收的报文
    /// </summary>
    public byte[]? ReceivedBytes { get; }

    /// <summary>
    /// A null status is used only by CommunicationError; it compares unequal to Success, so
    /// IsSuccess is false.
    /// </summary>
    private ModbusResponse(ModbusResponseStatus? status, string message, Exception? exception, T[]? values, byte[]? sendBytes, byte[]? receivedBytes)
        : base(status == ModbusResponseStatus.Success, message, exception)
    {
        Status = status;
        // Values stays null for both failure factories, so callers check IsSuccess or null before
        // reading it.
        Values = values;
        SendBytes = sendBytes;
        ReceivedBytes = receivedBytes;
    }

    /// <summary>
    /// 创建成功的结果
    /// </summary>
    public static ModbusResponse<T> Success(T[]? values, byte[]? sendBytes, byte[]? receivedBytes) =>
        new(ModbusResponseStatus.Success, "操作成功", null, values, sendBytes, receivedBytes);

    /// <summary>
    /// 创建从站异常应答的结果
    /// </summary>
    public static ModbusResponse<T> ProtocolError(ModbusResponseStatus status, byte[]? sendBytes, byte[]? receivedBytes) =>
        new(status, $"从站异常应答: {status}", null, null, sendBytes, receivedBytes);

    /// <summary>
    /// 创建通讯失败的结果
    /// </summary>
    public static ModbusResponse<T> CommunicationError(Exception exception, byte[]? sendBytes) =>
        new(null, $"通讯失败: {exception.Message}", exception, null, sendBytes, null);
}
