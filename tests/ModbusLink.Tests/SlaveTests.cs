/*
 * Exercises the slave both over a socat pair and by direct calls. It checks that Start fails on a
 * closed port and can be repeated after Stop, and that the address can change while the slave
 * runs. It also checks that broadcasts are applied without a reply and that Dispose does not hang
 * on a blocking context. The remaining tests cover how ProcessRequest answers by function code and
 * address, and the range refusals of SlaveDataStore.
 */
using ModbusLink.Core;
using ModbusLink.SerialPort;

namespace ModbusLink.Tests;

public class SlaveTests
{
    [Fact]
    public async Task StartsStopsAndFollowsItsAddress()
    {
        using var line = new ModbusLine();
        line.SlavePort.Close();
        // The port was closed first, so Start must fail and leave IsRunning false.
        var onClosedPort = await line.Slave.Start();
        Assert.False(onClosedPort.IsSuccess);
        Assert.False(line.Slave.IsRunning);

        line.SlavePort.Open();
        await line.Started();
        Assert.True(line.Slave.IsRunning);
        Assert.True((await line.Slave.Stop()).IsSuccess);
        Assert.False(line.Slave.IsRunning);
        await line.Started();

        // The address changes while the slave runs, and the write to address 7 that follows must
        // be answered.
        line.Slave.SetDeviceAddress(7);
        var answered = await line.Master.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 7, StartAdd = 3, DataValues = new ushort[] { 1, 2 } });
        Assert.True(answered.IsSuccess, answered.Message);

        // A broadcast write changes the store and gets no reply, so the master times out.
        var broadcast = await line.Master.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 0, StartAdd = 3, DataValues = new ushort[] { 8, 9 } });
        Assert.IsType<TimeoutException>(broadcast.Exception);
        var read = await line.Master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 7, StartAdd = 3, DataLen = 2 });
        // 8 and 9 replaced the 1 and 2 written before, which shows the broadcast was applied.
        Assert.Equal(new ushort[] { 8, 9 }, read.Values);

        // Dispose from a thread whose context runs nothing while it is blocked, as a UI thread's.
        var disposer = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            line.Slave.Dispose();
        }) { IsBackground = true };
        disposer.Start();
        Assert.True(disposer.Join(TimeSpan.FromSeconds(5)), "Dispose deadlocked");
        Assert.False(line.Slave.IsRunning);
    }

    private sealed class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Drops every callback, so anything Dispose awaited through this context would never
        /// resume and Join would time out.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task ProcessRequestFollowsTheFunctionCodeAndAddress()
    {
        // ProcessRequest gets a frame already cut and checked, so its CRC bytes are left zero here.
        using var port = new SerialPortConnection("/dev/null-modbuslink", 9600);
        // The port is never opened, and ProcessRequest is called directly without Start.
        using var slave = new ModbusRtuSlave(port, 1, new CountingStore());

        var inputs = await slave.ProcessRequest(new byte[] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x0A, 0, 0 });
        // Inputs 0 to 9 from CountingStore pack low bit first: 0 to 7 into 0xAA and 8 and 9 into
        // 0x02, after a byte count of 2. The [..^2] drops the CRC.
        Assert.Equal(new byte[] { 0x01, 0x02, 0x02, 0xAA, 0x02 }, inputs![..^2]);

        var unknown = await slave.ProcessRequest(new byte[] { 0x01, 0x07, 0x00, 0x00, 0x00, 0x01, 0, 0 });
        // Unknown function 07 comes back as 0x80 | 07 with exception code 01, IllegalFunction.
        Assert.Equal(new byte[] { 0x01, 0x87, 0x01 }, unknown![..^2]);

        var otherDevice = await slave.ProcessRequest(new byte[] { 0x02, 0x02, 0x00, 0x00, 0x00, 0x01, 0, 0 });
        // A frame for another address yields an empty array, not null.
        Assert.Empty(otherDevice!);

        slave.SetSlaveDataStore(new SlaveDataStore(8, 8, 8, 8));
        var quantityZero = await slave.ProcessRequest(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x00, 0, 0 });
        // SlaveDataStore rejects quantity 0 with ArgumentException, which the slave answers with
        // code 03, IllegalDataValue.
        Assert.Equal(new byte[] { 0x01, 0x83, 0x03 }, quantityZero![..^2]);
    }

    [Fact]
    public async Task SlaveDataStoreRefusesRangesPastItsTablesAndEmptyReads()
    {
        var store = new SlaveDataStore(8, 8, 8, 8);

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.ReadInputRegisters(6, 3));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.WriteMultipleCoils(7, new[] { true, true }));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => store.WriteSingleRegister(8, 1));
        await Assert.ThrowsAsync<ArgumentException>(() => store.ReadDiscreteInputs(0, 0));
    }
}
