/*
 * Supplies computed values for two read tables, so tests can check that the slave answers from
 * whatever store it is given. Every other member throws NotSupportedException, and the tests that
 * use this store only read input registers and discrete inputs.
 */
using ModbusLink.Core;

namespace ModbusLink.Tests;

/// <summary>
/// A caller's own store: input register n holds 3n, discrete input n is on when n is odd.
/// </summary>
public class CountingStore : IModbusSlaveDataStore
{
    /// <summary>
    /// Start 4 with quantity 3 gives n = 4, 5, 6 and so the values 12, 15, 18.
    /// </summary>
    public Task<ushort[]> ReadInputRegisters(ushort startAddress, ushort quantity) =>
        Task.FromResult(Enumerable.Range(startAddress, quantity).Select(n => (ushort)(3 * n)).ToArray());

    /// <summary>
    /// Inputs 0 to 9 come out as off, on, off, on and so on.
    /// </summary>
    public Task<bool[]> ReadDiscreteInputs(ushort startAddress, ushort quantity) =>
        Task.FromResult(Enumerable.Range(startAddress, quantity).Select(n => n % 2 == 1).ToArray());

    public Task<bool[]> ReadCoils(ushort startAddress, ushort quantity) => throw new NotSupportedException();
    public Task<ushort[]> ReadHoldingRegisters(ushort startAddress, ushort quantity) => throw new NotSupportedException();
    public Task WriteSingleCoil(ushort address, bool value) => throw new NotSupportedException();
    public Task WriteSingleRegister(ushort address, ushort value) => throw new NotSupportedException();
    public Task WriteMultipleCoils(ushort startAddress, bool[] values) => throw new NotSupportedException();
    public Task WriteMultipleRegisters(ushort startAddress, ushort[] values) => throw new NotSupportedException();
}
