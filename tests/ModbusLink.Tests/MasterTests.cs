/*
 * Runs the master against a running slave over a socat pair and checks round trips through the
 * default store and a custom one. It checks which function code each write picks and that values
 * wider than a register come back intact. It also checks that slave exceptions, bad requests, a
 * closed port and an absent device end in failed results rather than thrown exceptions.
 */
using ModbusLink.Core;

namespace ModbusLink.Tests;

public class MasterTests
{
    [Fact]
    public async Task WritesCoilsAndReadsThemBack()
    {
        using var line = await new ModbusLine().Started();
        // Nine coils need two bytes of coil bits, so this write packs more than one byte.
        bool[] several = { true, false, true, true, false, false, false, false, true };

        var single = await line.Master.WriteCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 5, DataValues = new[] { true } });
        var multiple = await line.Master.WriteCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 10, DataValues = several });
        Assert.True(single.IsSuccess, single.Message);
        // Index 1 of an RTU frame is the function code: one value goes out as 05, several as 0F.
        Assert.Equal(0x05, single.SendBytes![1]);
        Assert.True(multiple.IsSuccess, multiple.Message);
        Assert.Equal(0x0F, multiple.SendBytes![1]);

        // This reads addresses 5 to 18: coil 5 set above, 6 to 9 expected false, then the nine
        // written at 10.
        var read = await line.Master.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 5, DataLen = 14 });
        Assert.True(read.IsSuccess, read.Message);
        Assert.Equal(new[] { true, false, false, false, false }.Concat(several), read.Values);
    }

    [Fact]
    public async Task WritesHoldingRegistersAndReadsThemBack()
    {
        using var line = await new ModbusLine().Started();
        var master = line.Master;

        var single = await master.WriteHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataValues = new ushort[] { 0xBEEF } });
        Assert.True(single.IsSuccess, single.Message);
        Assert.Equal(0x06, single.SendBytes![1]);
        // Each type gets its own start address so the writes do not overlap. 65538 exceeds a
        // ushort, so the ints come back intact only if every part of each value is carried.
        float[] floats = { 1.5f, -273.15f };
        int[] ints = { -1, 65538 };
        double[] doubles = { Math.PI, -1e300 };
        Assert.True((await master.WriteHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 10, DataValues = floats })).IsSuccess);
        Assert.True((await master.WriteHoldingRegisters(new ModbusRequest<int> { DeviceAdd = 1, StartAdd = 20, DataValues = ints })).IsSuccess);
        Assert.True((await master.WriteHoldingRegisters(new ModbusRequest<double> { DeviceAdd = 1, StartAdd = 30, DataValues = doubles })).IsSuccess);

        // DataLen counts values, so 2 asks for two floats, two ints or two doubles rather than two
        // registers.
        Assert.Equal(new ushort[] { 0xBEEF }, (await master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 1 })).Values);
        Assert.Equal(floats, (await master.ReadHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 10, DataLen = 2 })).Values);
        Assert.Equal(ints, (await master.ReadHoldingRegisters(new ModbusRequest<int> { DeviceAdd = 1, StartAdd = 20, DataLen = 2 })).Values);
        Assert.Equal(doubles, (await master.ReadHoldingRegisters(new ModbusRequest<double> { DeviceAdd = 1, StartAdd = 30, DataLen = 2 })).Values);
    }

    [Fact]
    public async Task ReadsInputRegistersFromTheSlavesStore()
    {
        using var line = new ModbusLine();
        // The store is set before the slave starts, so its first request is already served from
        // CountingStore.
        line.Slave.SetSlaveDataStore(new CountingStore());
        await line.Started();

        var read = await line.Master.ReadInputRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 4, DataLen = 3 });

        Assert.True(read.IsSuccess, read.Message);
        Assert.Equal(new ushort[] { 12, 15, 18 }, read.Values);

        // -1 is an infinite read timeout, the default of a port handed in as a SerialPortStream.
        line.MasterPort.ReadTimeout = -1;
        var withoutDeadline = await line.Master.ReadInputRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 4, DataLen = 1 });
        Assert.True(withoutDeadline.IsSuccess, withoutDeadline.Message);
    }

    [Fact]
    public async Task ReportsProtocolAndCommunicationErrors()
    {
        using var line = await new ModbusLine().Started();

        // Registers 1020 to 1029 run past the default store's holding table, which the slave
        // answers with exception code 02.
        var pastEnd = await line.Master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 1020, DataLen = 10 });
        Assert.False(pastEnd.IsSuccess);
        Assert.Equal(ModbusResponseStatus.IllegalDataAddress, pastEnd.Status);

        // Only CommunicationError fills Exception, so this zero-length read and the closed-port
        // read below both end as communication errors with a null Status.
        var empty = await line.Master.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0, DataLen = 0 });
        Assert.False(empty.IsSuccess);
        Assert.IsType<ArgumentException>(empty.Exception);

        line.MasterPort.Close();
        var closed = await line.Master.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0, DataLen = 1 });
        Assert.False(closed.IsSuccess);
        Assert.IsType<InvalidOperationException>(closed.Exception);
    }

    [Fact]
    public async Task TimesOutOnAnAbsentDeviceAndTheSlaveStillAnswers()
    {
        using var line = await new ModbusLine().Started();
        var read = new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 1 };

        // No device answers address 2, so the master waits out its deadline and reports a
        // TimeoutException.
        var absent = await line.Master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 2, StartAdd = 0, DataLen = 1 });
        Assert.False(absent.IsSuccess);
        Assert.IsType<TimeoutException>(absent.Exception);
        // Address 2, function 03, start 0, quantity 1, then the two CRC bytes.
        Assert.Equal(new byte[] { 0x02, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x39 }, absent.SendBytes);
        // A good read right after shows that the slave skipped the frame for address 2 and stayed
        // in step with the line.
        var afterOther = await line.Master.ReadHoldingRegisters(read);
        Assert.True(afterOther.IsSuccess, afterOther.Message);

        // A frame for this slave whose CRC fails is skipped too.
        line.MasterPort.Write(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00 }, 0, 8);
        // The raw bytes bypass the master, which awaits nothing for them, so this read succeeds
        // only if the slave skipped them.
        var afterBadCrc = await line.Master.ReadHoldingRegisters(read);
        Assert.True(afterBadCrc.IsSuccess, afterBadCrc.Message);

        // So is the head of a frame for this slave with a function code it does not frame, or
        // with a byte count that disagrees with its quantity.
        line.MasterPort.Write(new byte[] { 0x01, 0x07, 0x01, 0x10, 0x00, 0x00, 0x00, 0x01, 0xFF }, 0, 9);
        var afterUnknownFunction = await line.Master.ReadHoldingRegisters(read);
        Assert.True(afterUnknownFunction.IsSuccess, afterUnknownFunction.Message);
    }
}
