using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

// IPv4-only loopback policy
internal static class ProcessHost {
    // Layout of MIB_TCPROW_OWNER_PID.
    private struct TcpRow {
        public uint State;
        public uint LocalAddress;
        public uint LocalPort;
        public uint RemoteAddress;
        public uint RemotePort;
        public uint Pid;
    }

    /// <summary>
    /// The two 32-bit halves of a FILETIME, low word first; Inspect joins them into one 64-bit
    /// value.
    /// </summary>
    private struct FileTime {
        public uint Low;
        public uint High;
    }

    [DllImport("iphlpapi.dll", SetLastError=true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table,
        ref uint size,
        bool order,
        uint family,
        uint tableClass,
        uint reserved);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern IntPtr OpenProcess(
        uint access,
        bool inherit,
        uint pid);

    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process,
        uint flags,
        StringBuilder name,
        ref uint size);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool GetProcessTimes(
        IntPtr process,
        out FileTime created,
        out FileTime exited,
        out FileTime kernel,
        out FileTime user);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern uint WaitForSingleObject(
        IntPtr handle,
        uint milliseconds);

    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns the PID of the only listening owner of the port. The first call passes no buffer
    /// just to learn the needed size, so any status other than 122 (ERROR_INSUFFICIENT_BUFFER)
    /// means the table cannot be read.
    /// </summary>
    private static uint Listener(int port) {
        uint size = 0;
        // Family 2 is AF_INET and table class 3 is the owner-PID listener table, so only IPv4
        // listening rows come back.
        uint status = GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0);
        if (status != 122) {
            throw new InvalidOperationException(
                "NATIVE_PROCESS_UNVERIFIED");
        }

        // Fresh snapshot and buffer per attempt.
        for (var attempt = 0; attempt < 3; attempt++) {
            // The size from the previous call must cover at least the 4-byte count field and at
            // most 8 MiB before anything is allocated.
            if (size < 4 || size > 8388608) {
                throw new InvalidOperationException(
                    "NATIVE_PROCESS_UNVERIFIED");
            }
            var capacity = size;
            var table = Marshal.AllocHGlobal((int)capacity);
            try {
                status = GetExtendedTcpTable(
                    table,
                    ref size,
                    false,
                    2,
                    3,
                    0);
                // The table grew between calls and size now holds the larger need; the finally
                // block frees this buffer and the next attempt allocates again, with three tries
                // before the final throw.
                if (status == 122) {
                    continue;
                }
                if (status != 0 || size > capacity) {
                    throw new InvalidOperationException(
                        "NATIVE_PROCESS_UNVERIFIED");
                }

                // The buffer starts with a 32-bit row count; the check below makes sure count rows
                // of rowSize bytes fit in the bytes actually written, so no row is read past the
                // end.
                var count = Marshal.ReadInt32(table);
                var rowSize = Marshal.SizeOf(typeof(TcpRow));
                if (count < 0
                    || count > 100000
                    || 4L + (long)count * rowSize
                        > size) {
                    throw new InvalidOperationException(
                        "NATIVE_PROCESS_UNVERIFIED");
                }

                var pids = new HashSet<uint>();
                for (var index = 0; index < count; index++) {
                    // Row i starts after the count field at 4 + i * rowSize; six uint fields make
                    // a row 24 bytes, so row 2 begins at offset 52.
                    var row = (TcpRow)Marshal.PtrToStructure(
                        IntPtr.Add(table, 4 + index * rowSize),
                        typeof(TcpRow));
                    // Network-order port to host-order. The address stays
                    // in network order, so 127.0.0.1 reads as 0x0100007F.
                    var localPort = ((int)row.LocalPort & 0xFF) << 8 |
                        (int)(row.LocalPort >> 8) & 0xFF;
                    // State 2 is LISTEN. As a worked port, 8080 in network order reads here as
                    // 0x901F, and swapping the two low bytes gives 0x1F90, which is 8080.
                    if (row.State == 2
                        && row.LocalAddress == 0x0100007f
                        && localPort == port
                        && row.Pid > 0) {
                        pids.Add(row.Pid);
                    }
                }
                // The set merges duplicate rows from one PID, so both no owner and two different
                // owners fail here.
                if (pids.Count != 1) {
                    throw new InvalidOperationException(
                        "NATIVE_LISTENER_NOT_FOUND");
                }
                foreach (var pid in pids) {
                    return pid;
                }
            } finally {
                Marshal.FreeHGlobal(table);
            }
        }
        throw new InvalidOperationException("NATIVE_PROCESS_UNVERIFIED");
    }

    private static object Inspect(int port) {
        if (port < 1024 || port > 65535) {
            throw new InvalidOperationException("INVALID_MOD_PORT");
        }
        var pid = Listener(port);
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION, which covers the path and times, and
        // 0x00100000 is SYNCHRONIZE, which WaitForSingleObject needs.
        var access = 0x1000u | 0x00100000u;
        var process = OpenProcess(access, false, pid);
        if (process == IntPtr.Zero) {
            throw new InvalidOperationException(
                "NATIVE_PROCESS_UNVERIFIED");
        }
        try {
            // capacity counts characters, and the call overwrites it with the length of the path
            // it writes.
            var capacity = 32768u;
            var image = new StringBuilder((int)capacity);
            FileTime created, exited, kernel, user;
            if (!QueryFullProcessImageName(process, 0, image, ref capacity)
                || !GetProcessTimes(
                process,
                out created,
                out exited,
                out kernel,
                out user)) {
                throw new InvalidOperationException(
                    "NATIVE_PROCESS_UNVERIFIED");
            }
            var start = (ulong)created.High << 32 | created.Low;
            // 0x102 is WAIT_TIMEOUT, meaning the process has not exited. Checking it before and
            // after a second Listener scan ties the open handle to the process that still owns the
            // port, and a zero creation time is also treated as a change.
            if (start == 0
                || WaitForSingleObject(process, 0) != 0x00000102
                || Listener(port) != pid
                || WaitForSingleObject(process, 0) != 0x00000102) {
                throw new InvalidOperationException(
                    "NATIVE_PROCESS_CHANGED");
            }
            // started is the 64-bit creation time as a decimal string formatted with the invariant
            // culture, so its digits do not depend on the machine's locale.
            return new {
                schema = 1,
                port = port,
                address = "127.0.0.1",
                pid = pid,
                executable = image.ToString(),
                started = start.ToString(
                    CultureInfo.InvariantCulture)
            };
        } finally {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Used in server mode, so a failing port is reported inside that request's result and the loop
    /// keeps serving.
    /// </summary>
    private static object InspectSafe(int port) {
        try {
            return Inspect(port);
        } catch (Exception failure) {
            return new {
                error = failure is InvalidOperationException ?
                    failure.Message :
                    "NATIVE_PROCESS_UNVERIFIED"
            };
        }
    }

    // Reads one request line of at most 64 characters; a final line
    // without a terminator at EOF is still returned as a request.
    private static string ReadRequest() {
        var builder = new StringBuilder();
        int input;
        // Carriage returns are dropped wherever they appear, so CRLF and LF endings read alike. An
        // empty line returns an empty string, not null, and then fails parsing in Main.
        while ((input = Console.In.Read()) != -1) {
            if (input == '\n') {
                return builder.ToString();
            }
            if (input == '\r') {
                continue;
            }
            // The 65th kept character throws, which leaves the server loop and ends the process
            // with an error object and exit code 1.
            if (builder.Length >= 64) {
                throw new InvalidOperationException(
                    "NATIVE_PROCESS_UNVERIFIED");
            }
            builder.Append((char)input);
        }
        // null only at end of input with nothing buffered, which ends the server loop.
        return builder.Length > 0 ? builder.ToString() : null;
    }

    private static int Main(string[] args) {
        var serializer = new JavaScriptSerializer();
        try {
            // Server: <id> <port>; response
            // {"schema":2,"id":N,"result":{ one-port object }}.
            if (args.Length == 1 && args[0] == "--server") {
                // The ready line is written and flushed before any request is read, so a caller
                // can wait for it before sending.
                Console.WriteLine(serializer.Serialize(new {
                    schema = 2,
                    ready = true
                }));
                Console.Out.Flush();
                string line;
                while ((line = ReadRequest()) != null) {
                    // Splitting on single spaces means doubled spaces or extra fields give a parts
                    // count other than 2. NumberStyles.None also rejects signs and whitespace, so
                    // "3 8080" passes but "3 +8080" does not.
                    var parts = line.Split(' ');
                    int serverId, port;
                    if (parts.Length != 2
                        || !int.TryParse(
                            parts[0],
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out serverId)
                        || serverId < 1
                        || !int.TryParse(
                            parts[1],
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out port)
                        || port < 1024
                        || port > 65535) {
                        // A malformed request gets no per-id answer: it ends server mode through
                        // the outer catch.
                        throw new InvalidOperationException(
                            "NATIVE_PROCESS_UNVERIFIED");
                    }
                    Console.WriteLine(serializer.Serialize(new {
                        schema = 2,
                        id = serverId,
                        result = InspectSafe(port)
                    }));
                    // Flushing after each response lets the caller read it at once instead of
                    // waiting for the output buffer to fill.
                    Console.Out.Flush();
                }
                return 0;
            }

            // One-shot: <port>; response is one port object.
            int singlePort;
            // The port range is checked inside Inspect, and any failure lands in the catch below,
            // which prints an error object and returns 1.
            if (args.Length != 1) {
                throw new InvalidOperationException("INVALID_MOD_PORT");
            }
            if (!int.TryParse(
                args[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out singlePort)) {
                throw new InvalidOperationException("INVALID_MOD_PORT");
            }
            Console.WriteLine(serializer.Serialize(Inspect(singlePort)));
            return 0;
        } catch (Exception failure) {
            var message = failure is InvalidOperationException
                ? failure.Message
                : "NATIVE_PROCESS_UNVERIFIED";
            Console.WriteLine(serializer.Serialize(
                new { error = message }));
            return 1;
        }
    }
}
