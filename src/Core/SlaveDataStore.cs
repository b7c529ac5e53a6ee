/*
 * Keeps four fixed-size tables in memory and serves Modbus reads and writes against them. Every
 * public member funnels into Read or Write. These bound-check through CheckRange and then copy
 * under one shared lock, so a multi-value read never sees half of a concurrent write. The work is
 * synchronous: tasks come back already completed, and a failed check throws before any task
 * exists.
 */
namespace ModbusLink.Core;

/// <summary>
/// 默认的从站数据存储：线圈、离散输入、保持寄存器、输入寄存器四张表，初始全为 0，可多线程访问
/// </summary>
public class SlaveDataStore : IModbusSlaveDataStore
{
    private readonly bool[] _coils;
    private readonly bool[] _discreteInputs;
    private readonly ushort[] _holdingRegisters;
    private readonly ushort[] _inputRegisters;
    /// <summary>
    /// One lock guards all four tables, and the range checks run outside it because the array
    /// lengths never change.
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// 初始化 SlaveDataStore 类的新实例
    /// </summary>
    /// <param name="coilCount">线圈数量</param>
    /// <param name="discreteInputCount">离散输入数量</param>
    /// <param name="holdingRegisterCount">保持寄存器数量</param>
    /// <param name="inputRegisterCount">输入寄存器数量</param>
    public SlaveDataStore(int coilCount, int discreteInputCount, int holdingRegisterCount, int inputRegisterCount)
    {
        // A count of 0 gives an empty table, on which any read of one or more values is out of
        // range.
        _coils = new bool[coilCount];
        _discreteInputs = new bool[discreteInputCount];
        _holdingRegisters = new ushort[holdingRegisterCount];
        _inputRegisters = new ushort[inputRegisterCount];
    }

    public Task<bool[]> ReadCoils(ushort startAddress, ushort quantity) => Task.FromResult(Read(_coils, startAddress, quantity));

    public Task<bool[]> ReadDiscreteInputs(ushort startAddress, ushort quantity) => Task.FromResult(Read(_discreteInputs, startAddress, quantity));

    public Task<ushort[]> ReadHoldingRegisters(ushort startAddress, ushort quantity) => Task.FromResult(Read(_holdingRegisters, startAddress, quantity));

    public Task<ushort[]> ReadInputRegisters(ushort startAddress, ushort quantity) => Task.FromResult(Read(_inputRegisters, startAddress, quantity));

    public Task WriteSingleCoil(ushort address, bool value) => Write(_coils, address, new[] { value });

    public Task WriteSingleRegister(ushort address, ushort value) => Write(_holdingRegisters, address, new[] { value });

    public Task WriteMultipleCoils(ushort startAddress, bool[] values) => Write(_coils, startAddress, values);

    public Task WriteMultipleRegisters(ushort startAddress, ushort[] values) => Write(_holdingRegisters, startAddress, values);

    private T[] Read<T>(T[] table, ushort startAddress, ushort quantity)
    {
        // Quantity 0 is an illegal data value (reply 03); a range past the table's end is an
        // illegal data address (reply 02).
        if (quantity == 0)
            throw new ArgumentException("读取数量不能为0", nameof(quantity));
        CheckRange(table, startAddress, quantity);
        lock (_lockObject)
        {
            // ToArray copies the span, so the caller never holds a reference into the table.
            return table.AsSpan(startAddress, quantity).ToArray();
        }
    }

    private Task Write<T>(T[] table, ushort startAddress, T[] values)
    {
        CheckRange(table, startAddress, values.Length);
        lock (_lockObject)
        {
            values.CopyTo(table, startAddress);
        }
        return Task.CompletedTask;
    }

    private static void CheckRange<T>(T[] table, ushort startAddress, int count)
    {
        // The sum is in int, so a ushort start near 65535 cannot wrap. For example, a table of 8
        // refuses start 7 with 2 values (9 > 8) and start 8 with 1 value, while start 7 with 1
        // value passes.
        if (startAddress + count > table.Length)
            throw new ArgumentOutOfRangeException(nameof(startAddress), $"地址越界: 起始地址={startAddress}, 数量={count}, 表长度={table.Length}");
    }
}
