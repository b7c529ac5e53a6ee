using ModbusLink.SerialPort;

namespace ModbusLink.Tests;

/// <summary>
/// A slave at address 1 with its default store on one end of a socat pair, a master on the other.
/// </summary>
public sealed class ModbusLine : IDisposable
{
    private readonly SocatPair _pair = new();

    public SerialPortConnection SlavePort { get; }
    public SerialPortConnection MasterPort { get; }
    public ModbusRtuSlave Slave { get; }
    public ModbusRtuMaster Master { get; }

    // On a two-core machine the pool starts with two threads; the master's blocking exchange, the
    // slave's Stop and the tests running beside each other can hold both, and a new thread may
    // come only after the master's 1 s deadline has passed.
    static ModbusLine() => ThreadPool.SetMinThreads(16, 16);

    public ModbusLine()
    {
        SlavePort = new SerialPortConnection(_pair.PortA, 9600);
        MasterPort = new SerialPortConnection(_pair.PortB, 9600);
        SlavePort.Open();
        MasterPort.Open();
        Slave = new ModbusRtuSlave(SlavePort);
        Master = new ModbusRtuMaster(MasterPort);
    }

    public async Task<ModbusLine> Started()
    {
        Assert.True((await Slave.Start()).IsSuccess);
        return this;
    }

    public void Dispose()
    {
        Slave.Dispose();
        SlavePort.Dispose();
        MasterPort.Dispose();
        _pair.Dispose();
    }
}
