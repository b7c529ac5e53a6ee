namespace ModbusLink.Core;

/// <summary>
/// Modbus 操作结果
/// </summary>
public class ModbusResponse
{
    /// <summary>
    /// 获取操作是否成功
    /// </summary>
    public bool IsSuccess { get; }

    /// <summary>
    /// 获取结果说明
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// 获取失败时的异常
    /// </summary>
    public Exception? Exception { get; }

    /// <summary>
    /// 创建成功的结果
    /// </summary>
    public ModbusResponse(string message) : this(true, message, null)
    {
    }

    /// <summary>
    /// 创建失败的结果
    /// </summary>
    public ModbusResponse(Exception exception, string message) : this(false, message, exception)
    {
    }

    protected ModbusResponse(bool isSuccess, string message, Exception? exception)
    {
        IsSuccess = isSuccess;
        Message = message;
        Exception = exception;
    }
}
