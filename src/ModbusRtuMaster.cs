/*
 * Implements a Modbus RTU master over an ISerialPort. Each public read or write call validates its
 * request, builds a binary frame ending in a CRC-16, and hands it to SendRequest. SendRequest
 * serializes access to the port, writes the frame, polls for a reply until IsResponseComplete sees
 * a whole frame or the read timeout passes, then checks the reply's CRC. The caller then looks for
 * an exception reply (function code with bit 0x80 set), checks the minimum length and echoed
 * address, and decodes the data. Values wider than 16 bits are split into, and rebuilt from,
 * high-word-first register words by ConvertToRegisters and ParseRegisterData, sized by
 * GetRegisterCount. Every exception inside a public call, including argument errors, timeouts and
 * CRC mismatches, is caught and returned as a CommunicationError result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModbusLink.Core;

namespace ModbusLink.SerialPort {
    /// <summary>
    /// Holds one port for its lifetime; all five public operations share it, and the lock keeps
    /// their request/reply exchanges from overlapping on the wire.
    /// </summary>
    public class ModbusRtuMaster : IModbusRtuMaster {
        /// <summary>
        /// Set once in the constructor and never replaced; this class never opens or closes it and
        /// only tests IsOpen before each exchange.
        /// </summary>
        private readonly Core.ISerialPort _serialPort;
        /// <summary>
        /// Private monitor used only by SendRequest, so one write-then-read exchange finishes
        /// before another starts on the same port.
        /// </summary>
        private readonly object _lockObject = new object();

        public ModbusRtuMaster(Core.ISerialPort connection) {
            // Rejecting null here means the later `_serialPort?.IsOpen ?? false` checks come down
            // to testing IsOpen.
            _serialPort = connection ?? throw new ArgumentNullException(nameof(connection), "串口连接对象不能为空");
        }

        /// <summary>
        /// Function 0x01: asks for DataLen coils starting at StartAdd and unpacks one bool per coil
        /// from the reply's data bytes.
        /// </summary>
        public async Task<ModbusResponse<bool>> ReadCoils(ModbusRequest<bool> request) {
            byte[]? sendBytes = null;
            try {
                // Checked before any frame is built, so a closed port yields a CommunicationError
                // whose sent bytes are still null.
                if (!(_serialPort?.IsOpen ?? false)) {
                    throw new InvalidOperationException("串口未连接");
                }
                if (request == null) {
                    throw new ArgumentNullException(nameof(request), "请求参数不能为空");
                }
                if (request.DataLen == 0) {
                    throw new ArgumentException("读取数据长度不能为0", nameof(request.DataLen));
                }

                // 构建读取线圈状态请求报文
                sendBytes = BuildReadRequest(request.DeviceAdd, 0x01, request.StartAdd, (ushort)request.DataLen);

                // 发送请求并接收响应
                var response = await SendRequest(sendBytes);

                // 验证响应
                if (response.Length >= 3 && (response[1] & 0x80) != 0) {
                    // The device answered with an exception frame: function code with bit 0x80 set
                    // and the exception code in byte 2, passed through as the status. This is
                    // reported as a protocol error, not a communication error.
                    return ModbusResponse<bool>.ProtocolError((ModbusResponseStatus)response[2], sendBytes, response);
                }

                // 解析响应数据
                if (response.Length < 5) {
                    throw new InvalidOperationException("响应数据长度不足");
                }

                // Rejects replies for another address or function; exception frames never reach
                // here because the check above returns first.
                if (response[0] != request.DeviceAdd || response[1] != 0x01) {
                    throw new InvalidOperationException($"响应数据错误: 设备地址={response[0]}, 功能码={response[1]}");
                }

                // 解析线圈状态
                bool[] values = new bool[request.DataLen];
                // Coils are packed least significant bit first, starting at byte 3, after address,
                // function and byte count. For DataLen 10, coils 0-7 come from response[3] bits
                // 0-7 and coils 8-9 from response[4] bits 0-1; coil 9 tests response[4] & 0x02.
                for (int i = 0; i < request.DataLen; i++) {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    values[i] = (response[3 + byteIndex] & (1 << bitIndex)) != 0;
                }

                return ModbusResponse<bool>.Success(values, sendBytes, response);
            } catch (Exception ex) {
                return ModbusResponse<bool>.CommunicationError(ex, sendBytes);
            }
        }

        /// <summary>
        /// Uses function 0x05 when DataLen is 1 and 0x0F otherwise; the branch reads DataLen, but
        /// both frames are built from DataValues.
        /// </summary>
        public async Task<ModbusResponse<bool>> WriteCoils(ModbusRequest<bool> request) {
            byte[]? sendBytes = null;
            try {
                if (!(_serialPort?.IsOpen ?? false)) {
                    throw new InvalidOperationException("串口未连接");
                }
                if (request == null) {
                    throw new ArgumentNullException(nameof(request), "请求参数不能为空");
                }
                if (request.DataValues == null || request.DataValues.Length == 0) {
                    throw new ArgumentException("写入数据不能为空", nameof(request.DataValues));
                }

                if (request.DataLen == 1) {
                    // 写单个线圈
                    ushort value = request.DataValues[0] ? (ushort)0xFF00 : (ushort)0x0000;
                    // A single coil is sent as 0xFF00 for on and 0x0000 for off in the value field
                    // of the 0x05 request.
                    sendBytes = BuildWriteSingleCoilRequest(request.DeviceAdd, request.StartAdd, value);
                } else {
                    // 写多个线圈
                    sendBytes = BuildWriteMultipleCoilsRequest(request.DeviceAdd, request.StartAdd, request.DataValues);
                }

                // 发送请求并接收响应
                var response = await SendRequest(sendBytes);

                // 验证响应
                if (response.Length >= 3 && (response[1] & 0x80) != 0) {
                    return ModbusResponse<bool>.ProtocolError((ModbusResponseStatus)response[2], sendBytes, response);
                }

                // Exception frames have already returned above, so a normal write echo is expected
                // here; beyond the address, its content is not compared with the request.
                if (response.Length < 6) {
                    throw new InvalidOperationException("响应数据长度不足");
                }

                if (response[0] != request.DeviceAdd) {
                    throw new InvalidOperationException($"响应设备地址错误: {response[0]}");
                }

                // On success the result carries the values that were sent, since the write echo
                // holds no coil states.
                return ModbusResponse<bool>.Success(request.DataValues, sendBytes, response);
            } catch (Exception ex) {
                return ModbusResponse<bool>.CommunicationError(ex, sendBytes);
            }
        }

        /// <summary>
        /// Function 0x03: DataLen counts values of T, not registers, so the quantity requested is
        /// DataLen times the registers per T.
        /// </summary>
        public async Task<ModbusResponse<T>> ReadHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged {
            byte[]? sendBytes = null;
            try {
                if (!(_serialPort?.IsOpen ?? false)) {
                    throw new InvalidOperationException("串口未连接");
                }
                if (request == null) {
                    throw new ArgumentNullException(nameof(request), "请求参数不能为空");
                }
                if (request.DataLen == 0) {
                    throw new ArgumentException("读取数据长度不能为0", nameof(request.DataLen));
                }

                // For DataLen 3 and T float this is 3 * 2 = 6 registers, and the reply then
                // carries byte count 12. GetRegisterCount throws NotSupportedException for other
                // types, which the catch below turns into a CommunicationError.
                ushort totalRegisters = (ushort)(request.DataLen * GetRegisterCount<T>());

                // 构建读取保持寄存器请求报文
                sendBytes = BuildReadRequest(request.DeviceAdd, 0x03, request.StartAdd, totalRegisters);

                // 发送请求并接收响应
                var response = await SendRequest(sendBytes);

                // 验证响应
                if (response.Length >= 3 && (response[1] & 0x80) != 0) {
                    return ModbusResponse<T>.ProtocolError((ModbusResponseStatus)response[2], sendBytes, response);
                }

                if (response.Length < 5) {
                    throw new InvalidOperationException("响应数据长度不足");
                }

                if (response[0] != request.DeviceAdd || response[1] != 0x03) {
                    throw new InvalidOperationException($"响应数据错误: 设备地址={response[0]}, 功能码={response[1]}");
                }

                // 解析寄存器数据
                var values = ParseRegisterData<T>(response, 3, totalRegisters);
                // values holds DataLen items rebuilt from the register words starting at offset 3,
                // after address, function and byte count.
                return ModbusResponse<T>.Success(values, sendBytes, response);
            } catch (Exception ex) {
                return ModbusResponse<T>.CommunicationError(ex, sendBytes);
            }
        }

        /// <summary>
        /// Same flow as ReadHoldingRegisters, but with function 0x04 in both the request and the
        /// reply check.
        /// </summary>
        public async Task<ModbusResponse<T>> ReadInputRegisters<T>(ModbusRequest<T> request) where T : unmanaged {
            byte[]? sendBytes = null;
            try {
                if (!(_serialPort?.IsOpen ?? false)) {
                    throw new InvalidOperationException("串口未连接");
                }
                if (request == null) {
                    throw new ArgumentNullException(nameof(request), "请求参数不能为空");
                }
                if (request.DataLen == 0) {
                    throw new ArgumentException("读取数据长度不能为0", nameof(request.DataLen));
                }

                ushort totalRegisters = (ushort)(request.DataLen * GetRegisterCount<T>());

                // 构建读取输入寄存器请求报文
                sendBytes = BuildReadRequest(request.DeviceAdd, 0x04, request.StartAdd, totalRegisters);

                // 发送请求并接收响应
                var response = await SendRequest(sendBytes);

                // 验证响应
                if (response.Length >= 3 && (response[1] & 0x80) != 0) {
                    return ModbusResponse<T>.ProtocolError((ModbusResponseStatus)response[2], sendBytes, response);
                }

                if (response.Length < 5) {
                    throw new InvalidOperationException("响应数据长度不足");
                }

                if (response[0] != request.DeviceAdd || response[1] != 0x04) {
                    throw new InvalidOperationException($"响应数据错误: 设备地址={response[0]}, 功能码={response[1]}");
                }

                // 解析寄存器数据
                var values = ParseRegisterData<T>(response, 3, totalRegisters);
                return ModbusResponse<T>.Success(values, sendBytes, response);
            } catch (Exception ex) {
                return ModbusResponse<T>.CommunicationError(ex, sendBytes);
            }
        }

        /// <summary>
        /// Function 0x06 is used only when one value of a one-register type is written. Everything
        /// else, including a single int, float or double, is sent as 0x10 with the values flattened
        /// into consecutive registers.
        /// </summary>
        public async Task<ModbusResponse<T>> WriteHoldingRegisters<T>(ModbusRequest<T> request) where T : unmanaged {
            byte[]? sendBytes = null;
            try {
                if (!(_serialPort?.IsOpen ?? false)) {
                    throw new InvalidOperationException("串口未连接");
                }
                if (request == null) {
                    throw new ArgumentNullException(nameof(request), "请求参数不能为空");
                }
                if (request.DataValues == null || request.DataValues.Length == 0) {
                    throw new ArgumentException("写入数据不能为空", nameof(request.DataValues));
                }

                ushort registerCount = GetRegisterCount<T>();

                if (request.DataLen == 1 && registerCount == 1) {
                    // 写单个寄存器
                    var registerValues = ConvertToRegisters(request.DataValues[0]);
                    // ConvertToRegisters returns exactly one word here because registerCount is 1.
                    sendBytes = BuildWriteSingleRegisterRequest(request.DeviceAdd, request.StartAdd, registerValues[0]);
                } else {
                    // 写多个寄存器
                    var allRegisterValues = new List<ushort>();
                    // Values are laid out back to back in DataValues order, each adding
                    // GetRegisterCount words; two floats make four registers starting at StartAdd.
                    foreach (var value in request.DataValues) {
                        allRegisterValues.AddRange(ConvertToRegisters(value));
                    }
                    sendBytes = BuildWriteMultipleRegistersRequest(request.DeviceAdd, request.StartAdd, allRegisterValues.ToArray());
                }

                // 发送请求并接收响应
                var response = await SendRequest(sendBytes);

                // 验证响应
                if (response.Length >= 3 && (response[1] & 0x80) != 0) {
                    return ModbusResponse<T>.ProtocolError((ModbusResponseStatus)response[2], sendBytes, response);
                }

                if (response.Length < 6) {
                    throw new InvalidOperationException("响应数据长度不足");
                }

                if (response[0] != request.DeviceAdd) {
                    throw new InvalidOperationException($"响应设备地址错误: {response[0]}");
                }

                // A register write result carries no values, only the sent and received frames.
                return ModbusResponse<T>.Success(null, sendBytes, response);
            } catch (Exception ex) {
                return ModbusResponse<T>.CommunicationError(ex, sendBytes);
            }
        }

        #region 私有方法

        /// <summary>
        /// Builds the frame for functions 0x01-0x04: address, function, big-endian start and
        /// quantity, then the CRC. For device 1, function 0x03, start 0x0010 and quantity 2, the
        /// first six bytes are 01 03 00 10 00 02.
        /// </summary>
        private byte[] BuildReadRequest(byte deviceAddress, byte functionCode, ushort startAddress, ushort quantity) {
            byte[] request = new byte[8];
            request[0] = deviceAddress;
            request[1] = functionCode;
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)(startAddress & 0xFF);
            request[4] = (byte)(quantity >> 8);
            request[5] = (byte)(quantity & 0xFF);
            
            // The CRC covers only the first six bytes; the last two slots hold it, low byte first,
            // as Modbus RTU sends it.
            ushort crc = CalculateCrc16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// Same 8-byte layout as BuildReadRequest, with the coil value in place of the quantity.
        /// </summary>
        private byte[] BuildWriteSingleCoilRequest(byte deviceAddress, ushort coilAddress, ushort value) {
            byte[] request = new byte[8];
            request[0] = deviceAddress;
            request[1] = 0x05; // 写单个线圈
            request[2] = (byte)(coilAddress >> 8);
            request[3] = (byte)(coilAddress & 0xFF);
            request[4] = (byte)(value >> 8);
            request[5] = (byte)(value & 0xFF);
            
            ushort crc = CalculateCrc16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// The frame is 7 header bytes, the packed coil bytes, then 2 CRC bytes, hence 9 +
        /// byteCount. For 10 coils byteCount is (10 + 7) / 8 = 2 and the frame is 11 bytes.
        /// </summary>
        private byte[] BuildWriteMultipleCoilsRequest(byte deviceAddress, ushort startAddress, bool[] values) {
            int byteCount = (values.Length + 7) / 8;
            byte[] request = new byte[9 + byteCount];
            
            request[0] = deviceAddress;
            request[1] = 0x0F; // 写多个线圈
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)(startAddress & 0xFF);
            request[4] = (byte)(values.Length >> 8);
            request[5] = (byte)(values.Length & 0xFF);
            request[6] = (byte)byteCount;
            
            // 打包线圈值
            for (int i = 0; i < values.Length; i++) {
                // The new array starts zeroed, so only true coils need a bit set. Coil i goes to
                // bit i % 8 of byte 7 + i / 8, so coil 9 sets 0x02 in request[8].
                if (values[i]) {
                    int byteIndex = i / 8;
                    int bitIndex = i % 8;
                    request[7 + byteIndex] |= (byte)(1 << bitIndex);
                }
            }
            
            // The CRC covers everything before the last two bytes, and its length varies with the
            // coil count.
            ushort crc = CalculateCrc16(request, request.Length - 2);
            request[request.Length - 2] = (byte)(crc & 0xFF);
            request[request.Length - 1] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// Same 8-byte layout as BuildReadRequest, with the register value in place of the
        /// quantity.
        /// </summary>
        private byte[] BuildWriteSingleRegisterRequest(byte deviceAddress, ushort registerAddress, ushort value) {
            byte[] request = new byte[8];
            request[0] = deviceAddress;
            request[1] = 0x06; // 写单个寄存器
            request[2] = (byte)(registerAddress >> 8);
            request[3] = (byte)(registerAddress & 0xFF);
            request[4] = (byte)(value >> 8);
            request[5] = (byte)(value & 0xFF);
            
            ushort crc = CalculateCrc16(request, 6);
            request[6] = (byte)(crc & 0xFF);
            request[7] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// Each register takes two bytes, high byte first, after the 7-byte header. For three
        /// registers the frame is 9 + 6 = 15 bytes, and register i occupies request[7 + 2i] and
        /// request[8 + 2i].
        /// </summary>
        private byte[] BuildWriteMultipleRegistersRequest(byte deviceAddress, ushort startAddress, ushort[] values) {
            int byteCount = values.Length * 2;
            byte[] request = new byte[9 + byteCount];
            
            request[0] = deviceAddress;
            request[1] = 0x10; // 写多个寄存器
            request[2] = (byte)(startAddress >> 8);
            request[3] = (byte)(startAddress & 0xFF);
            request[4] = (byte)(values.Length >> 8);
            request[5] = (byte)(values.Length & 0xFF);
            request[6] = (byte)byteCount;
            
            // 填充寄存器值
            for (int i = 0; i < values.Length; i++) {
                request[7 + i * 2] = (byte)(values[i] >> 8);
                request[8 + i * 2] = (byte)(values[i] & 0xFF);
            }
            
            ushort crc = CalculateCrc16(request, request.Length - 2);
            request[request.Length - 2] = (byte)(crc & 0xFF);
            request[request.Length - 1] = (byte)(crc >> 8);
            
            return request;
        }

        /// <summary>
        /// Runs the blocking write-and-poll exchange on a thread-pool thread so the public async
        /// methods can await it; the lock is held for the whole exchange.
        /// </summary>
        private async Task<byte[]> SendRequest(byte[] request) {
            return await Task.Run(() => {
                lock (_lockObject) {
                    // Checked again inside the lock, since the port's state can change between the
                    // caller's check and the moment the lock is taken.
                    if (!(_serialPort?.IsOpen ?? false)) {
                        throw new InvalidOperationException("串口未连接");
                    }

                    // 清空输入缓冲区
                    _serialPort.DiscardInBuffer();

                    // 发送请求
                    _serialPort.Write(request, 0, request.Length);

                    // 等待接收响应
                    var receivedData = new List<byte>();
                    // The deadline starts after stale input has been discarded and the request
                    // written, so bytes left from an earlier exchange are not taken as this reply.
                    var startTime = DateTime.Now;

                    // ReadTimeout is the total deadline in milliseconds for the whole reply, not a
                    // per-read limit; a negative value (-1) is infinite and waits for the reply. The
                    // port is polled every 10 ms, and the loop ends early once a complete frame has
                    // arrived.
                    while (_serialPort.ReadTimeout < 0 || (DateTime.Now - startTime).TotalMilliseconds < _serialPort.ReadTimeout) {
                        if (_serialPort.BytesToRead > 0) {
                            // Reads only what is already buffered, so Read does not wait for more;
                            // the whole accumulated buffer is re-checked after each read.
                            byte[] buffer = new byte[_serialPort.BytesToRead];
                            int bytesRead = _serialPort.Read(buffer, 0, buffer.Length);
                            receivedData.AddRange(buffer.Take(bytesRead));
                            
                            // 检查是否接收完整的响应
                            if (IsResponseComplete(receivedData.ToArray())) {
                                // Stops as soon as a whole frame is seen, without waiting out the
                                // rest of the timeout.
                                break;
                            }
                        }
                        // Runs after every poll, including polls that got data but not yet a whole
                        // frame.
                        Thread.Sleep(10);
                    }

                    var response = receivedData.ToArray();
                    // Only an empty reply counts as a timeout; a partial frame left at the
                    // deadline falls through to the CRC check.
                    if (response.Length == 0) {
                        throw new TimeoutException("接收响应超时");
                    }

                    // 验证CRC
                    if (!VerifyCrc16(response)) {
                        // The CRC is checked over the whole received buffer, so extra or missing
                        // bytes fail it and the caller returns a CommunicationError.
                        throw new InvalidOperationException("CRC校验失败");
                    }

                    return response;
                }
            });
        }

        /// <summary>
        /// Decides from the bytes so far whether a whole frame has arrived; fewer than 5 bytes
        /// (address, function, one byte, two CRC bytes) never count.
        /// </summary>
        private bool IsResponseComplete(byte[] response) {
            if (response.Length < 5) return false;

            byte functionCode = response[1];
            
            // 错误响应
            if ((functionCode & 0x80) != 0) {
                // An exception reply is address, function | 0x80, exception code and CRC: 5 bytes.
                return response.Length >= 5;
            }

            // 正常响应需要根据功能码判断长度
            switch (functionCode) {
                case 0x01:
                case 0x02:
                case 0x03:
                case 0x04:
                    if (response.Length < 3) return false;
                    // For reads, byte 2 is the data byte count, so a reply with 4 registers (count
                    // 8) is complete at 5 + 8 = 13 bytes.
                    byte dataLength = response[2];
                    return response.Length >= 5 + dataLength;
                
                case 0x05:
                case 0x06:
                case 0x0F:
                case 0x10:
                    // Write replies are fixed 8-byte echoes.
                    return response.Length >= 8;
                
                default:
                    // Any other function code is never treated as complete, so the read loop keeps
                    // polling until its deadline.
                    return false;
            }
        }

        /// <summary>
        /// count is the number of registers in the reply, and the result has count / registerCount
        /// items. Each register is two bytes, high byte first. 32-bit types take the first register
        /// as the high word, and double takes four registers, most significant first.
        /// </summary>
        private T[] ParseRegisterData<T>(byte[] response, int startIndex, int count) where T : unmanaged {
            ushort registerCount = GetRegisterCount<T>();
            T[] values = new T[count / registerCount];

            if (typeof(T) == typeof(ushort)) {
                // For one-register types count equals the number of values, so the loop can run
                // over count.
                for (int i = 0; i < count; i++) {
                    ushort value = (ushort)(response[startIndex + i * 2] << 8 | response[startIndex + i * 2 + 1]);
                    values[i] = (T)(object)value;
                }
            } else if (typeof(T) == typeof(short)) {
                for (int i = 0; i < count; i++) {
                    short value = (short)(response[startIndex + i * 2] << 8 | response[startIndex + i * 2 + 1]);
                    values[i] = (T)(object)value;
                }
            } else if (typeof(T) == typeof(uint)) {
                for (int i = 0; i < values.Length; i++) {
                    int regIndex = i * 2;
                    ushort high = (ushort)(response[startIndex + regIndex * 2] << 8 | response[startIndex + regIndex * 2 + 1]);
                    ushort low = (ushort)(response[startIndex + (regIndex + 1) * 2] << 8 | response[startIndex + (regIndex + 1) * 2 + 1]);
                    // high << 16 is computed as int; registers 0x1234 and 0x5678 give 0x12345678.
                    uint value = (uint)(high << 16 | low);
                    values[i] = (T)(object)value;
                }
            } else if (typeof(T) == typeof(int)) {
                for (int i = 0; i < values.Length; i++) {
                    int regIndex = i * 2;
                    ushort high = (ushort)(response[startIndex + regIndex * 2] << 8 | response[startIndex + regIndex * 2 + 1]);
                    ushort low = (ushort)(response[startIndex + (regIndex + 1) * 2] << 8 | response[startIndex + (regIndex + 1) * 2 + 1]);
                    int value = high << 16 | low;
                    values[i] = (T)(object)value;
                }
            } else if (typeof(T) == typeof(float)) {
                for (int i = 0; i < values.Length; i++) {
                    int regIndex = i * 2;
                    // Bytes are stored in reverse so that BitConverter, which reads in the
                    // machine's byte order, sees the big-endian value in little-endian order;
                    // registers 0x3F80 and 0x0000 give 1.0f.
                    byte[] bytes = new byte[4];
                    bytes[3] = response[startIndex + regIndex * 2];
                    bytes[2] = response[startIndex + regIndex * 2 + 1];
                    bytes[1] = response[startIndex + (regIndex + 1) * 2];
                    bytes[0] = response[startIndex + (regIndex + 1) * 2 + 1];
                    float value = BitConverter.ToSingle(bytes, 0);
                    values[i] = (T)(object)value;
                }
            } else if (typeof(T) == typeof(double)) {
                for (int i = 0; i < values.Length; i++) {
                    // Each double spans four registers, so value i starts at register 4i and its
                    // eight bytes are placed from last to first.
                    int regIndex = i * 4;
                    byte[] bytes = new byte[8];
                    bytes[7] = response[startIndex + regIndex * 2];
                    bytes[6] = response[startIndex + regIndex * 2 + 1];
                    bytes[5] = response[startIndex + (regIndex + 1) * 2];
                    bytes[4] = response[startIndex + (regIndex + 1) * 2 + 1];
                    bytes[3] = response[startIndex + (regIndex + 2) * 2];
                    bytes[2] = response[startIndex + (regIndex + 2) * 2 + 1];
                    bytes[1] = response[startIndex + (regIndex + 3) * 2];
                    bytes[0] = response[startIndex + (regIndex + 3) * 2 + 1];
                    double value = BitConverter.ToDouble(bytes, 0);
                    values[i] = (T)(object)value;
                }
            } else {
                throw new NotSupportedException($"不支持的数据类型: {typeof(T).Name}");
            }

            return values;
        }

        /// <summary>
        /// Maps T to the number of 16-bit registers it occupies: 1 for ushort and short, 2 for
        /// uint, int and float, 4 for double. Any other type throws, which ends the whole operation
        /// as a CommunicationError.
        /// </summary>
        private ushort GetRegisterCount<T>() where T : unmanaged {
            Type type = typeof(T);
            
            if (type == typeof(ushort) || type == typeof(short)) return 1;
            if (type == typeof(uint) || type == typeof(int) || type == typeof(float)) return 2;
            if (type == typeof(double)) return 4;
            
            throw new NotSupportedException($"不支持的数据类型: {type.Name}");
        }

        /// <summary>
        /// Inverse of ParseRegisterData: splits a value into register words, most significant word
        /// first.
        /// </summary>
        private ushort[] ConvertToRegisters<T>(T value) where T : unmanaged {
            if (typeof(T) == typeof(ushort)) {
                return new ushort[] { (ushort)(object)value };
            }
            if (typeof(T) == typeof(short)) {
                // The cast through short keeps the bit pattern, so -1 becomes 0xFFFF.
                return new ushort[] { (ushort)(short)(object)value };
            }
            if (typeof(T) == typeof(byte)) {
                return new ushort[] { (byte)(object)value };
            }
            if (typeof(T) == typeof(uint)) {
                uint uintValue = (uint)(object)value;
                return new ushort[] { (ushort)(uintValue >> 16), (ushort)(uintValue & 0xFFFF) };
            }
            if (typeof(T) == typeof(int)) {
                int intValue = (int)(object)value;
                // intValue >> 16 is an arithmetic shift, and the ushort casts keep the low 16
                // bits, so -2 (0xFFFFFFFE) becomes 0xFFFF then 0xFFFE.
                return new ushort[] { (ushort)(intValue >> 16), (ushort)(intValue & 0xFFFF) };
            }
            if (typeof(T) == typeof(float)) {
                byte[] bytes = BitConverter.GetBytes((float)(object)value);
                // GetBytes uses the machine's byte order; on a little-endian machine bytes[3] is
                // the most significant byte, so 1.0f gives 0x3F80 then 0x0000.
                return new ushort[] { (ushort)(bytes[3] << 8 | bytes[2]), (ushort)(bytes[1] << 8 | bytes[0]) };
            }
            if (typeof(T) == typeof(double)) {
                byte[] bytes = BitConverter.GetBytes((double)(object)value);
                return new ushort[] {
                    (ushort)(bytes[7] << 8 | bytes[6]),
                    (ushort)(bytes[5] << 8 | bytes[4]),
                    (ushort)(bytes[3] << 8 | bytes[2]),
                    (ushort)(bytes[1] << 8 | bytes[0])
                };
            }

            throw new NotSupportedException($"不支持的数据类型转换: {typeof(T).Name}");
        }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF, fold in each byte, then shift right eight times,
        /// applying the reflected polynomial 0xA001 whenever a 1 bit drops out. Only the first
        /// length bytes are covered, which leaves room for the CRC at the end of the frame.
        /// </summary>
        private ushort CalculateCrc16(byte[] data, int length) {
            ushort crc = 0xFFFF;
            
            for (int i = 0; i < length; i++) {
                crc ^= data[i];
                for (int j = 0; j < 8; j++) {
                    if ((crc & 0x0001) != 0) {
                        crc >>= 1;
                        crc ^= 0xA001;
                    } else {
                        crc >>= 1;
                    }
                }
            }
            
            return crc;
        }

        /// <summary>
        /// Fewer than 3 bytes cannot hold data plus a CRC, so they fail. Otherwise the CRC over all
        /// but the last two bytes is compared with those two bytes, read low byte first.
        /// </summary>
        private bool VerifyCrc16(byte[] data) {
            if (data.Length < 3) return false;
            
            ushort calculatedCrc = CalculateCrc16(data, data.Length - 2);
            ushort receivedCrc = (ushort)(data[data.Length - 2] | (data[data.Length - 1] << 8));
            
            return calculatedCrc == receivedCrc;
        }

        #endregion
    }
}
