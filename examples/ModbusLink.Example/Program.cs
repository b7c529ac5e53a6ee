/*
 * Drives a master against a slave across two serial ports. It writes coils and floats and reads
 * them back, reads input registers, and ends with a read at address 1024 labelled as out of range.
 * Both ports are opened before the slave starts, and the slave is stopped before the using
 * declarations dispose both ports.
 */
using ModbusLink.Core;
using ModbusLink.SerialPort;

// A slave at address 1 on the first port, a master on the second: the two ends of one serial line.
if (args.Length < 2)
{
    Console.WriteLine("用法: dotnet run --project examples/ModbusLink.Example -- <从站串口> <主站串口>");
    return 1;
}

using var slavePort = new SerialPortConnection(args[0], 9600);
using var masterPort = new SerialPortConnection(args[1], 9600);
slavePort.Open();
masterPort.Open();

var slave = new ModbusRtuSlave(slavePort, 1);
Console.WriteLine((await slave.Start()).Message);
var master = new ModbusRtuMaster(masterPort);

Print("写线圈", await master.WriteCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0, DataValues = new[] { true, false, true } }));
Print("读线圈", await master.ReadCoils(new ModbusRequest<bool> { DeviceAdd = 1, StartAdd = 0, DataLen = 3 }));
// These are two floats, so the read below uses DataLen 2, because the length counts values and not
// registers.
Print("写保持寄存器", await master.WriteHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 0, DataValues = new[] { 3.14f, -1.5f } }));
Print("读保持寄存器", await master.ReadHoldingRegisters(new ModbusRequest<float> { DeviceAdd = 1, StartAdd = 0, DataLen = 2 }));
Print("读输入寄存器", await master.ReadInputRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 0, DataLen = 2 }));
Print("越界读取", await master.ReadHoldingRegisters(new ModbusRequest<ushort> { DeviceAdd = 1, StartAdd = 1024, DataLen = 1 }));

Console.WriteLine((await slave.Stop()).Message);
return 0;

// Values is null on failure, hence the empty fallback, and Status is null when no reply came at
// all.
static void Print<T>(string name, ModbusResponse<T> response) =>
    Console.WriteLine(response.IsSuccess
        ? $"{name}: {response.Message} [{string.Join(", ", response.Values ?? Array.Empty<T>())}]"
        : $"{name}: {response.Status} {response.Message}");
