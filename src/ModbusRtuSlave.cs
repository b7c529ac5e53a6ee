/*
 * Runs a Modbus RTU slave over an ISerialPort that the caller must already have opened. Start
 * launches a background ListenLoop that collects incoming bytes into a growing buffer.
 * TryExtractFrame cuts out frames that are addressed to DeviceAddress or to 0 and whose CRC
 * matches; ListenLoop discards leading bytes that cannot begin a frame. ProcessRequest dispatches
 * each frame by function code to a handler, which reads or writes the IModbusSlaveDataStore and
 * builds a reply. FinalizeResponse appends the CRC and suppresses replies to broadcasts, while
 * Start, Stop and Dispose share _cts and _listenTask under _lockObject.
 */
using ModbusLink.Core;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace ModbusLink.SerialPort
{
    /// <summary>
    /// 基于 SerialPortStream 实现的 Modbus RTU 从站
    /// </summary>
    public class ModbusRtuSlave : IModbusRtuSlave
    {
        /// <summary>
        /// The port is neither opened nor closed here: Start requires it to be open, ListenLoop
        /// reads from and writes to it, and Dispose leaves it as it is.
        /// </summary>
        private readonly ISerialPort _serialPort;
        /// <summary>
        /// Compared with byte 0 of each buffered frame and written into byte 0 of every reply.
        /// ListenLoop reads it afresh for each frame, so SetDeviceAddress takes effect while
        /// running.
        /// </summary>
        private byte _deviceAddress;
        private IModbusSlaveDataStore _dataStore;
        
        /// <summary>
        /// _cts and _listenTask are set together in Start and cleared together in Stop, both under
        /// _lockObject, and together they decide IsRunning.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        private bool _disposed;
        private readonly object _lockObject = new();

        /// <summary>
        /// Checks only that a loop was started and not cancelled; it does not look at whether
        /// _listenTask has completed.
        /// </summary>
        public bool IsRunning => _cts != null && !_cts.IsCancellationRequested && _listenTask != null;
        public byte DeviceAddress => _deviceAddress;

        /// <summary>
        /// A null connection throws at once, while a null data store is replaced by a
        /// SlaveDataStore sized 1024 for each of its four arguments.
        /// </summary>
        public ModbusRtuSlave(ISerialPort? connection, byte deviceAddress = 1, IModbusSlaveDataStore? dataStore = null)
        {
            _serialPort = connection ?? throw new ArgumentNullException(nameof(connection), "串口连接对象不能为空");
            _deviceAddress = deviceAddress;
            _dataStore = dataStore ?? new SlaveDataStore(1024, 1024, 1024, 1024);
        }

        /// <summary>
        /// Returns this so calls can be chained. With address 0 every accepted frame counts as a
        /// broadcast, because byte 0 must then be 0, so FinalizeResponse never sends a reply.
        /// </summary>
        public IModbusRtuSlave SetDeviceAddress(byte deviceAddress)
        {
            _deviceAddress = deviceAddress;
            return this;
        }

        public IModbusRtuSlave SetSlaveDataStore(IModbusSlaveDataStore dataStore)
        {
            // A null argument installs a new SlaveDataStore(1024, 1024, 1024, 1024), not the
            // previous store.
            _dataStore = dataStore ?? new SlaveDataStore(1024, 1024, 1024, 1024);
            return this;
        }

        /// <summary>
        /// Failures come back as a ModbusResponse and are not thrown. For example, a closed port
        /// yields a failure response built from the InvalidOperationException.
        /// </summary>
        public async Task<ModbusResponse> Start()
        {
            try
            {
                if (_serialPort?.IsOpen != true)
                {
                    throw new InvalidOperationException("串口未连接，请先在外部打开连接");
                }

                await Task.Run(() =>
                {
                    lock (_lockObject)
                    {
                        // A second Start while running creates no new loop and still reports
                        // success.
                        if (IsRunning) return;
                        _cts = new CancellationTokenSource();
                        // The loop runs on a pool thread until the token is cancelled, and nothing
                        // here awaits it, so Start returns as soon as it is scheduled.
                        _listenTask = Task.Run(() => ListenLoop(_cts.Token));
                    }
                });

                return new ModbusResponse("从站服务启动成功");
            }
            catch (Exception ex)
            {
                return new ModbusResponse(ex, $"从站服务启动失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels the loop, waits for it to finish, then clears the state so that IsRunning turns
        /// false and Start can run again. When nothing is running, the null-conditional calls make
        /// it a no-op that still reports success.
        /// </summary>
        public async Task<ModbusResponse> Stop()
        {
            try
            {
                // Dispose blocks on Stop, so the rest of Stop must not wait for the caller's
                // synchronization context, such as a UI thread's.
                await Task.Run(() =>
                {
                    lock (_lockObject)
                    {
                        // Waiting on a loop that ended through cancellation throws
                        // AggregateException. It is swallowed so the state below is still cleared.
                        try { _cts?.Cancel(); } catch { }
                        try { _listenTask?.Wait(); } catch { }
                        // Disposed only after the wait, so the loop no longer uses the token.
                        _cts?.Dispose();
                        _cts = null;
                        _listenTask = null;
                    }
                }).ConfigureAwait(false);
                return new ModbusResponse("从站服务停止成功");
            }
            catch (Exception ex)
            {
                return new ModbusResponse(ex, $"从站服务停止失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 核心监听循环：异步突发读取 + 协议帧解析
        /// </summary>
        private async Task ListenLoop(CancellationToken token)
        {
            // Holds bytes across reads, because one RTU frame may arrive split over several
            // ReadAsync calls or share a read with the next frame.
            List<byte> buffer = new List<byte>(2048); // 流缓冲区
            byte[] readBuffer = new byte[1024];

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // While the port is closed the loop polls every 50 ms instead of exiting, and
                    // resumes reading once the port is open again.
                    if (_serialPort?.IsOpen != true)
                    {
                        await Task.Delay(50, token);
                        continue;
                    }

                    // 异步突发读取
                    int bytesRead = await _serialPort.ReadAsync(readBuffer, 0, readBuffer.Length, token);
                    
                    if (bytesRead > 0)
                    {
                        buffer.AddRange(readBuffer.Take(bytesRead));

                        // 尝试从流缓冲区捕获并剥离完整的 Modbus RTU 帧
                        while (buffer.Count >= 4) // 最小 Modbus RTU 帧长度4字节
                        {
                            // On success the frame's bytes have already been removed from buffer,
                            // so the while loop goes on with whatever follows.
                            if (TryExtractFrame(buffer, out byte[]? frame))
                            {
                                // 异步处理请求
                                byte[]? response = await ProcessRequest(frame!);
                                // Broadcasts and rejected requests produce an empty array, and
                                // nothing is written for them.
                                if (response != null && response.Length > 0)
                                {
                                    // The reply is written synchronously before any further frame
                                    // is parsed or read, so requests are answered one at a time in
                                    // arrival order.
                                    _serialPort.Write(response, 0, response.Length);
                                }
                            }
                            else
                            {
                                // 帧头地址不匹配，或候选帧不可能成帧(frame 为 null)，丢弃首字节后立即尝试后续字节
                                if (frame == null || buffer.Count > 0 && buffer[0] != _deviceAddress && buffer[0] != 0)
                                {
                                    // Drops one byte, not a whole candidate, and retries at once.
                                    // After a CRC failure, a real frame that begins inside the bad
                                    // candidate is then found at its own address byte.
                                    buffer.RemoveAt(0);
                                }
                                else
                                {
                                    // 已经是地址匹配但帧不完整，跳出当前循环继续收包
                                    if (buffer.Count > 256) 
                                    {
                                        // Once more than 256 bytes sit behind a matching header
                                        // without completing a frame, the header is dropped, so
                                        // the buffer cannot grow without bound.
                                        buffer.RemoveAt(0);
                                    }
                                    else
                                    {
                                        // The header is plausible but incomplete, so the loop
                                        // waits for the next read. The outer condition also waits
                                        // whenever fewer than 4 bytes are buffered.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from ReadAsync or Task.Delay is the normal way the loop ends.
                    break;
                }
                catch (Exception)
                {
                    // Read or write errors pause for 20 ms and retry, keeping the buffer. If the
                    // token is cancelled, this delay throws and ends the task.
                    await Task.Delay(20, token);
                }
            }
        }

        /// <summary>
        /// 从缓冲区中尝试截取一个完整的 Modbus RTU 帧并校验 CRC
        /// </summary>
        private bool TryExtractFrame(List<byte> buffer, out byte[]? frame)
        {
            // On every false return the buffer is left untouched. ListenLoop alone decides what to
            // drop. frame is null when the candidate cannot be a frame, and empty while it may still
            // be one.
            frame = Array.Empty<byte>();
            if (buffer.Count < 2) return false;

            byte addr = buffer[0];
            
            // 验证是否针对本站或广播（地址0）
            if (addr != _deviceAddress && addr != 0)
            {
                // frame stays empty rather than null; ListenLoop still drops the byte because of
                // its own address check.
                return false; // 给 ListenLoop 丢弃帧头处理
            }

            byte fc = buffer[1]; // 功能码
            int expectedFrameLength = 0;

            // 根据功能码计算完整帧应有的长度
            if (fc == 0x0F || fc == 0x10)
            {
                // 写入多线圈 / 写入多线寄存器：地址(1) + 功能码(1) + 起始地址(2) + 数量(2) + 字节数(1) + 数据(N) + CRC(2)
                if (buffer.Count < 7) return false;
                // Fields are big-endian: the quantity is bytes 4 and 5, and the byte count is byte
                // 6.
                int byteCount = buffer[6];
                int quantity = (buffer[4] << 8) | buffer[5];
                // A byte count that disagrees with the quantity cannot be a frame; waiting for its
                // bytes would hold back every request behind it.
                if (byteCount != (fc == 0x0F ? (quantity + 7) / 8 : quantity * 2))
                {
                    // Example: for 0x10 with quantity 2 the count must be 4; for 0x0F with
                    // quantity 10 it must be (10+7)/8 = 2. Any other count returns null, so the
                    // header is dropped.
                    frame = null;
                    return false;
                }
                // Example: 0x10 with quantity 2 and byte count 4 gives 1+1+2+2+1+4+2 = 13 bytes.
                expectedFrameLength = 1 + 1 + 2 + 2 + 1 + byteCount + 2;
            }
            else if (fc >= 0x01 && fc <= 0x06)
            {
                // 读取 / 写入单操作：固定 8 字节
                expectedFrameLength = 1 + 1 + 2 + 2 + 2;
            }
            else
            {
                // Any other function code can never start a frame here, so the caller drops the
                // byte.
                frame = null;
                return false; // 不支持的功能码或无效帧头，交由外部主循环处理
            }

            // 检查长度是否足够
            if (buffer.Count < expectedFrameLength)
            {
                // frame stays empty, so ListenLoop waits for more bytes unless the buffer already
                // holds more than 256.
                return false;
            }

            // 提取该候选帧
            byte[] candidate = buffer.Take(expectedFrameLength).ToArray();

            // 校验 CRC 16 (低字节在前，高字节在后)
            if (!VerifyCrc16(candidate))
            {
                // 帧 CRC 校验失败，可能是残留噪声，不要一次性丢弃完整长度，避免误删真实数据帧
                frame = null;
                return false;
            }

            // The bytes are removed from the buffer only after the CRC matches, so a failed
            // candidate leaves the buffer unchanged.
            frame = candidate;
            buffer.RemoveRange(0, expectedFrameLength);
            return true;
        }

        /// <summary>
        /// 异步处理已剥离的完整 Modbus 请求帧
        /// </summary>
        public async Task<byte[]?> ProcessRequest(byte[] request)
        {
            // Eight bytes is the shortest frame any handler reads from. A shorter one yields an
            // empty reply, which ListenLoop does not send.
            if (request == null || request.Length < 8)
            {
                return Array.Empty<byte>();
            }

            byte deviceAddress = request[0];
            byte functionCode = request[1];

            // 验证是否针对本站或广播（地址0）
            if (deviceAddress != _deviceAddress && deviceAddress != 0)
            {
                // Frames from ListenLoop have already passed this check; it matters when this
                // public method is called directly.
                return Array.Empty<byte>();
            }

            try
            {
                // Frames from ListenLoop carry only 0x01–0x06, 0x0F or 0x10, so the default branch
                // is reached only through direct calls.
                switch (functionCode)
                {
                    case 0x01:
                        return await HandleReadCoils(request, deviceAddress);
                    case 0x02:
                        return await HandleReadDiscreteInputs(request, deviceAddress);
                    case 0x03:
                        return await HandleReadHoldingRegisters(request, deviceAddress);
                    case 0x04:
                        return await HandleReadInputRegisters(request, deviceAddress);
                    case 0x05:
                        return await HandleWriteSingleCoil(request, deviceAddress);
                    case 0x06:
                        return await HandleWriteSingleRegister(request, deviceAddress);
                    case 0x0F:
                        return await HandleWriteMultipleCoils(request, deviceAddress);
                    case 0x10:
                        return await HandleWriteMultipleRegisters(request, deviceAddress);
                    default:
                        return BuildExceptionResponse(functionCode, ModbusResponseStatus.IllegalFunction, deviceAddress);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // This catch must come first because ArgumentOutOfRangeException derives from
                // ArgumentException. Otherwise a bad address would be reported as
                // IllegalDataValue.
                return BuildExceptionResponse(functionCode, ModbusResponseStatus.IllegalDataAddress, deviceAddress);
            }
            catch (ArgumentException)
            {
                return BuildExceptionResponse(functionCode, ModbusResponseStatus.IllegalDataValue, deviceAddress);
            }
            catch
            {
                // Any other exception from the data store becomes a SlaveDeviceFailure reply.
                return BuildExceptionResponse(functionCode, ModbusResponseStatus.SlaveDeviceFailure, deviceAddress);
            }
        }

        private async Task<byte[]?> HandleReadCoils(byte[] request, byte addr)
        {
            ushort startAddress = (ushort)((request[2] << 8) | request[3]);
            ushort quantity = (ushort)((request[4] << 8) | request[5]);
            bool[] coils = await _dataStore.ReadCoils(startAddress, quantity);
            // Bits are packed lowest first, coil i going to byte i/8 at bit i%8. Example: 10 coils
            // need 2 bytes, and coil 9 sets bit 1 of the second byte. The size comes from the
            // array the store returns, not from the requested quantity.
            int byteCount = (coils.Length + 7) / 8;
            // Three header bytes, the data and two CRC bytes; FinalizeResponse fills in the CRC.
            byte[] resp = new byte[3 + byteCount + 2];
            resp[0] = _deviceAddress;
            resp[1] = 0x01;
            resp[2] = (byte)byteCount;
            for (int i = 0; i < coils.Length; i++)
            {
                if (coils[i])
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    resp[3 + byteIndex] |= (byte)(1 << bitIndex);
                }
            }
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleReadDiscreteInputs(byte[] request, byte addr)
        {
            ushort startAddress = (ushort)((request[2] << 8) | request[3]);
            ushort quantity = (ushort)((request[4] << 8) | request[5]);
            bool[] inputs = await _dataStore.ReadDiscreteInputs(startAddress, quantity);
            // The same packing as for coils: (count+7)/8 bytes, lowest bit first.
            int byteCount = (inputs.Length + 7) / 8;
            byte[] resp = new byte[3 + byteCount + 2];
            resp[0] = _deviceAddress;
            resp[1] = 0x02;
            resp[2] = (byte)byteCount;
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i])
                {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    resp[3 + byteIndex] |= (byte)(1 << bitIndex);
                }
            }
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleReadHoldingRegisters(byte[] request, byte addr)
        {
            ushort startAddress = (ushort)((request[2] << 8) | request[3]);
            ushort quantity = (ushort)((request[4] << 8) | request[5]);
            ushort[] registers = await _dataStore.ReadHoldingRegisters(startAddress, quantity);
            // Each register takes two bytes, high byte first; for example 0x1234 is sent as 0x12,
            // 0x34.
            int byteCount = registers.Length * 2;
            byte[] resp = new byte[3 + byteCount + 2];
            resp[0] = _deviceAddress;
            resp[1] = 0x03;
            resp[2] = (byte)byteCount;
            for (int i = 0; i < registers.Length; i++)
            {
                resp[3 + i * 2] = (byte)(registers[i] >> 8);
                resp[4 + i * 2] = (byte)(registers[i] & 0xFF);
            }
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleReadInputRegisters(byte[] request, byte addr)
        {
            ushort startAddress = (ushort)((request[2] << 8) | request[3]);
            ushort quantity = (ushort)((request[4] << 8) | request[5]);
            ushort[] registers = await _dataStore.ReadInputRegisters(startAddress, quantity);
            int byteCount = registers.Length * 2;
            byte[] resp = new byte[3 + byteCount + 2];
            resp[0] = _deviceAddress;
            resp[1] = 0x04;
            resp[2] = (byte)byteCount;
            for (int i = 0; i < registers.Length; i++)
            {
                resp[3 + i * 2] = (byte)(registers[i] >> 8);
                resp[4 + i * 2] = (byte)(registers[i] & 0xFF);
            }
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleWriteSingleCoil(byte[] request, byte addr)
        {
            ushort address = (ushort)((request[2] << 8) | request[3]);
            ushort val = (ushort)((request[4] << 8) | request[5]);
            // Only 0xFF00 switches a coil on; 0x0000 and every other value write false.
            await _dataStore.WriteSingleCoil(address, val == 0xFF00);
            byte[] resp = new byte[8];
            // The reply echoes the first six request bytes (address, function code, coil address
            // and value), and the last two slots are left for the CRC.
            Array.Copy(request, 0, resp, 0, 6);
            resp[0] = _deviceAddress;
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleWriteSingleRegister(byte[] request, byte addr)
        {
            ushort address = (ushort)((request[2] << 8) | request[3]);
            ushort val = (ushort)((request[4] << 8) | request[5]);
            await _dataStore.WriteSingleRegister(address, val);
            byte[] resp = new byte[8];
            Array.Copy(request, 0, resp, 0, 6);
            resp[0] = _deviceAddress;
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleWriteMultipleCoils(byte[] request, byte addr)
        {
            ushort startAddress = (ushort)((request[2] << 8) | request[3]);
            ushort quantity = (ushort)((request[4] << 8) | request[5]);
            bool[] coilsValues = new bool[quantity];
            for (int i = 0; i < quantity; i++)
            {
                int byteIndex = i / 8;
                int bitIndex = i % 8;
                // The data starts at offset 7, just after the byte count. TryExtractFrame has
                // already checked that count against the quantity, so every bit index falls inside
                // a frame that came from ListenLoop.
                coilsValues[i] = (request[7 + byteIndex] & (1 << bitIndex)) != 0;
            }
            await _dataStore.WriteMultipleCoils(startAddress, coilsValues);
            byte[] resp = new byte[8];
            // The reply is 8 bytes and echoes the start address and quantity without any data.
            resp[0] = _deviceAddress;
            resp[1] = 0x0F;
            resp[2] = request[2];
            resp[3] = request[3];
            resp[4] = request[4];
            resp[5] = request[5];
            return FinalizeResponse(resp, addr);
        }

        private async Task<byte[]?> HandleWriteMultipleRegisters(byte[] request, byte addr)
        {
            ushort startAddress = (ushort)((request[2] << 8) | request[3]);
            ushort quantity = (ushort)((request[4] << 8) | request[5]);
            ushort[] registersValues = new ushort[quantity];
            for (int i = 0; i < quantity; i++)
            {
                // Values start at offset 7 and are read big-endian, two bytes per register.
                byte hi = request[7 + i * 2];
                byte lo = request[8 + i * 2];
                registersValues[i] = (ushort)((hi << 8) | lo);
            }
            await _dataStore.WriteMultipleRegisters(startAddress, registersValues);
            byte[] resp = new byte[8];
            resp[0] = _deviceAddress;
            resp[1] = 0x10;
            resp[2] = request[2];
            resp[3] = request[3];
            resp[4] = request[4];
            resp[5] = request[5];
            return FinalizeResponse(resp, addr);
        }

        private byte[]? FinalizeResponse(byte[] resp, byte addr)
        {
            // The CRC covers every byte except the last two slots and is stored low byte first.
            ushort checksum = CalculateCrc16(resp, resp.Length - 2);
            resp[resp.Length - 2] = (byte)(checksum & 0xFF);
            resp[resp.Length - 1] = (byte)(checksum >> 8);
            // 广播时不返回响应
            return addr == 0 ? Array.Empty<byte>() : resp;
        }

        private byte[]? BuildExceptionResponse(byte functionCode, ModbusResponseStatus exceptionCode, byte addr)
        {
            // An exception reply is 5 bytes: address, function code with the high bit set,
            // exception code and CRC. For example, 0x03 becomes 0x83.
            byte[] resp = new byte[5];
            resp[0] = _deviceAddress;
            resp[1] = (byte)(functionCode | 0x80);
            resp[2] = (byte)exceptionCode;
            return FinalizeResponse(resp, addr);
        }

        private ushort CalculateCrc16(byte[] data, int length)
        {
            // CRC-16/MODBUS: starts at 0xFFFF, is processed least significant bit first and uses
            // the reflected polynomial 0xA001.
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return crc;
        }

        private bool VerifyCrc16(byte[] data)
        {
            // A frame of fewer than 3 bytes has no data in front of its CRC and is rejected.
            if (data.Length < 3) return false;
            ushort calcCrc = CalculateCrc16(data, data.Length - 2);
            // The received CRC is read low byte first, matching how FinalizeResponse writes it.
            ushort recvCrc = (ushort)(data[data.Length - 2] | (data[data.Length - 1] << 8));
            return calcCrc == recvCrc;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Blocks until Stop finishes and ignores its result. The serial port is
                    // neither closed nor disposed.
                    try { Stop().Wait(); } catch { }
                }
                _disposed = true;
            }
        }

        ~ModbusRtuSlave()
        {
            // The finalizer passes false, so Stop is not called from it.
            Dispose(false);
        }
    }
}
